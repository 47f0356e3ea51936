/*
 * Hangfire jobs that fan out work per record and maintain stored posts. The redo, update and
 * community update jobs read update records from ITwitterRecordHelper. They enqueue one post job
 * per record, then one media job per record. They differ in the TimelineEndByHistory flag they set
 * and in whether they first check the twitter queue. The summary job forwards each summary entry
 * from ITwitterHelper to the notifier. The URL job rewrites the hash columns of stored posts page
 * by page through the database table.
 */
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using Microsoft.EntityFrameworkCore;
using NET.Extensions;
using NET.Extensions.Database;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Twitter.Helper;
using Twitter.Helper.Models;
using Twitter.Job.Parameters;

namespace Twitter.Job.Jobs
{
    internal class TwitterJob(
        ITwitterHelper twitterHelper,
        ITwitterRecordHelper twitterRecordHelper,
        ITwitterNotifyHelper twitterNotifyHelper,
        IDatabase<TwitterDbContext> database) : ITwitterJob
    {
        /// <summary>
        /// Twitter輔助器
        /// </summary>
        private readonly ITwitterHelper _twitterHelper = twitterHelper;

        /// <summary>
        /// Twitter通知輔助器
        /// </summary>
        private readonly ITwitterNotifyHelper _twitterNotifyHelper = twitterNotifyHelper;

        /// <summary>
        /// Twitter記錄輔助器
        /// </summary>
        private readonly ITwitterRecordHelper _twitterRecordHelper = twitterRecordHelper;

        /// <summary>
        /// Twitter資料庫
        /// </summary>
        private readonly IDatabase<TwitterDbContext> _database = database;

        /// <summary>
        /// 重新讀取貼文與媒體
        /// </summary>
        /// <param name="context">語境</param>
        /// <param name="parameter">參數</param>
        /// <param name="cancellationToken">權杖</param>
        public async Task RedoAsync(PerformContext context, TwitterRedoParameter parameter, CancellationToken cancellationToken = default)
        {
            // The two loops run one after the other over the same records, so all post jobs are
            // enqueued before any media job.
            var updates = await _twitterRecordHelper.GetUpdateAsync(cancellationToken);
            foreach (var update in updates)
            {
                if (cancellationToken.IsCancellationRequested) break;
                context.WriteLine("# 重讀貼文: {0}", update.UserName);
                var twitterPostParameter = update.Map<TwitterRecordUpdateModel, TwitterPostParameter>();
                // Redo sets TimelineEndByHistory to false; this is the one value that differs from
                // the parameters UpdateAsync enqueues.
                twitterPostParameter.TimelineEndByHistory = false;
                // Null is passed for the PerformContext, which Hangfire injects when the enqueued
                // job runs; the mapped parameter is serialized into the job at enqueue time.
                BackgroundJob.Enqueue<ITwitterPostJob>(job => job.PostAsync(null, twitterPostParameter, cancellationToken));
            }

            foreach (var update in updates)
            {
                if (cancellationToken.IsCancellationRequested) break;
                context.WriteLine("# 重讀媒體: {0}", update.UserName);
                var twitterMediaParameter = update.Map<TwitterRecordUpdateModel, TwitterMediaParameter>();
                twitterMediaParameter.TimelineEndByHistory = false;
                BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.MediaAsync(null, twitterMediaParameter, cancellationToken));
            }
        }

        /// <summary>
        /// 摘要工作
        /// </summary>
        /// <param name="context">語境</param>
        /// <param name="cancellationToken">權杖</param>
        public async Task SummaryAsync(PerformContext context, CancellationToken cancellationToken = default)
        {
            // Each entry's key and value go to one summary notification; cancellation is checked
            // before each entry, not during one.
            var summaries = _twitterHelper.GetSummary();
            foreach (var summary in summaries)
            {
                if (cancellationToken.IsCancellationRequested) break;
                await _twitterNotifyHelper.SummaryAsync(summary.Key, summary.Value, cancellationToken);
            }
        }

        /// <summary>
        /// 更新發布者工作
        /// </summary>
        /// <param name="context">語境</param>
        /// <param name="parameter">參數</param>
        /// <param name="cancellationToken">權杖</param>
        public async Task UpdateAsync(PerformContext context, TwitterUpdateParameter parameter, CancellationToken cancellationToken = default)
        {
            // Refuses to start a new round while the twitter queue still holds enqueued jobs, so
            // records are not enqueued again on top of pending work.
            var monitor = JobStorage.Current.GetMonitoringApi();
            var queue = monitor.Queues().FirstOrDefault(queue => queue.Name == "twitter");
            if (queue?.Length > 0)
            {
                var item = monitor.FetchedJobs("twitter", 0, 1).FirstOrDefault();
                // Age of the first fetched job in days: a job fetched 36 hours ago gives 1.5. With
                // no fetched job the KeyValuePair is default and FetchedAt is null, so the
                // subtraction yields null and days falls back to 0.
                double days = DateTime.Now - item.Value?.FetchedAt is TimeSpan timeSpan ? timeSpan.TotalDays : 0;
                context.WriteLine($"# 佇列中還有正在等待的任務，第一筆正在等待的工作 {item.Key}，於 {days} 天前加入");
                // The blocked run deletes its own job in Hangfire before returning.
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            var updates = await _twitterRecordHelper.GetUpdateAsync(cancellationToken);
            foreach (var update in updates)
            {
                if (cancellationToken.IsCancellationRequested) break;
                context.WriteLine("# 更新貼文: {0}", update.UserName);
                var twitterPostParameter = update.Map<TwitterRecordUpdateModel, TwitterPostParameter>();
                // Update runs set TimelineEndByHistory to true, unlike RedoAsync.
                twitterPostParameter.TimelineEndByHistory = true;
                BackgroundJob.Enqueue<ITwitterPostJob>(job => job.PostAsync(null, twitterPostParameter, cancellationToken));
            }

            foreach (var update in updates)
            {
                if (cancellationToken.IsCancellationRequested) break;
                context.WriteLine("# 更新媒體: {0}", update.UserName);
                var twitterMediaParameter = update.Map<TwitterRecordUpdateModel, TwitterMediaParameter>();
                twitterMediaParameter.TimelineEndByHistory = true;
                BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.MediaAsync(null, twitterMediaParameter, cancellationToken));
            }
        }

        /// <summary>
        /// 更新社群工作
        /// </summary>
        /// <param name="context">語境</param>
        /// <param name="parameter">參數</param>
        /// <param name="cancellationToken">權杖</param>
        public async Task UpdateCommunityAsync(PerformContext context, TwitterUpdateCommunityParameter parameter, CancellationToken cancellationToken = default)
        {
            // Same queue guard as UpdateAsync; user and community updates both check the single
            // twitter queue, so pending work of either kind blocks both.
            var monitor = JobStorage.Current.GetMonitoringApi();
            var queue = monitor.Queues().FirstOrDefault(queue => queue.Name == "twitter");
            if (queue?.Length > 0)
            {
                var item = monitor.FetchedJobs("twitter", 0, 1).FirstOrDefault();
                double days = DateTime.Now - item.Value?.FetchedAt is TimeSpan timeSpan ? timeSpan.TotalDays : 0;
                context.WriteLine($"# 佇列中還有正在等待的任務，第一筆正在等待的工作 {item.Key}，於 {days} 天前加入");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            // Community records map to the community parameter types and are enqueued through
            // CommunityPostAsync, then CommunityMediaAsync, again with all posts first.
            var updates = await _twitterRecordHelper.GetUpdateCommunityAsync(cancellationToken);
            foreach (var update in updates)
            {
                if (cancellationToken.IsCancellationRequested) break;
                context.WriteLine("# 更新社群貼文: {0}", update.CommunityId);
                var twitterPostParameter = update.Map<TwitterRecordUpdateCommunityModel, TwitterCommunityPostParameter>();
                twitterPostParameter.TimelineEndByHistory = true;
                BackgroundJob.Enqueue<ITwitterPostJob>(job => job.CommunityPostAsync(null, twitterPostParameter, cancellationToken));
            }

            foreach (var update in updates)
            {
                if (cancellationToken.IsCancellationRequested) break;
                context.WriteLine("# 更新社群媒體: {0}", update.CommunityId);
                var twitterMediaParameter = update.Map<TwitterRecordUpdateCommunityModel, TwitterCommunityMediaParameter>();
                twitterMediaParameter.TimelineEndByHistory = true;
                BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.CommunityMediaAsync(null, twitterMediaParameter, cancellationToken));
            }
        }

        /// <summary>
        /// 更新發布者網址工作
        /// </summary>
        /// <param name="context">語境</param>
        /// <param name="cancellationToken">權杖</param>
        public async Task UpdateUserUrlAsync(PerformContext context, CancellationToken cancellationToken = default)
        {
            var progressBar = context.WriteProgressBar();

            var table = _database.Table<TwitterPostModel>();
            // Rows are read and saved 1000 per page.
            int rowCount = 1000;
            // Ordering by Created keeps the Skip/Take pages stable. The loop changes only the SHA
            // columns, not User, Url or Created, so rows do not move between pages while they are
            // updated.
            var query = table.Query
                .Where(model => string.IsNullOrWhiteSpace(model.User) == false && string.IsNullOrWhiteSpace(model.Url) == false)
                .OrderBy(model => model.Created);
            // Counted once before paging. For example, 2500 rows give ceiling(2.5) = 3 pages
            // covering rows 0–999, 1000–1999 and 2000–2499. Zero rows give zero pages, so the loop
            // never runs.
            int totalCount = await query.CountAsync(cancellationToken);
            double pageCount = Math.Ceiling(Convert.ToDouble(totalCount) / rowCount);
            context.WriteLine("# 共 {0} 筆，{1} 頁", totalCount, pageCount);
            for (int page = 0; page < pageCount; page++)
            {
                if (cancellationToken.IsCancellationRequested) break;
                var items = await query
                    .Skip(page * rowCount)
                    .Take(rowCount)
                    .ToArrayAsync(cancellationToken);

                for (int i = 0; i < items.Length; i++)
                {
                    // Both hashes are recomputed from the current User and Url with EncryptSHA;
                    // the query filter guarantees that neither value is blank.
                    items[i].UserSHA = items[i].User.EncryptSHA();
                    items[i].UrlSHA = items[i].Url.EncryptSHA();
                }

                // Each page is saved as one batch before the next page is read.
                await table.UpdateAsync(items, cancellationToken);
                // Progress is the page index as a percentage of the page count.
                progressBar.SetValue(page * 100 / pageCount);
            }
        }
    }
}
