/*
 * Hangfire job that downloads a publisher's image or video posts through ITwitterHelper, logs each
 * step to the Hangfire console and sends notifications through ITwitterNotifyHelper. Both methods
 * share one shape. A job with a blank User is deleted at once. Otherwise each post is filtered by
 * its URL prefix, handed to the helper, and counted when something new was saved. After the loop a
 * single download notification carrying the count is sent, but only when at least one file was
 * new. Images also get a notification for each file as it arrives.
 */
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using Microsoft.Extensions.Options;
using NET.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Twitter.Helper;
using Twitter.Helper.Options;
using Twitter.Job.Parameters;

namespace Twitter.Job.Jobs
{
    /// <summary>
    /// Dependencies come in through the primary constructor and are copied into readonly fields;
    /// the class keeps no other state between calls.
    /// </summary>
    internal class TwitterDownloadJob(
        IOptions<TwitterOption> options,
        ITwitterHelper twitterHelper,
        ITwitterNotifyHelper twitterNotifyHelper) : ITwitterDownloadJob
    {
        /// <summary>
        /// 選項
        /// </summary>
        private readonly IOptions<TwitterOption> _options = options;

        /// <summary>
        /// Twitter 輔助器
        /// </summary>
        private readonly ITwitterHelper _twitterHelper = twitterHelper;

        /// <summary>
        /// Twitter 通知輔助器
        /// </summary>
        private readonly ITwitterNotifyHelper _twitterNotifyHelper = twitterNotifyHelper;

        /// <summary>
        /// 下載圖檔工作
        /// </summary>
        /// <param name="context">語境</param>
        /// <param name="parameter">參數</param>
        /// <param name="cancellationToken">權杖</param>
        public async Task DownloadImageAsync(PerformContext context, TwitterDownloadParameter parameter, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(parameter.User))
            {
                context.WriteLine("# 發布者為空，刪除任務");
                // Deletes this job in Hangfire and returns before any progress bar or download, so
                // a job without a publisher does nothing further.
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            var progress = context.WriteProgressBar();
            var _ = Directory.CreateDirectory(_options.Value.DownloadFolder).GetDirectories().Select(directory => directory.Name);
            long downloadCount = 0;
            // WithProgress advances the console progress bar as the posts are enumerated.
            foreach (var post in parameter.Posts.WithProgress(progress))
            {
                // Cancellation only stops the loop; the count gathered so far still reaches the
                // final notification below.
                if (cancellationToken.IsCancellationRequested) break;
                // Only pbs.twimg.com media links carrying both format= and name= query parts are
                // downloaded; for example a media link without name= is logged and skipped, as is
                // a blank URL.
                if (string.IsNullOrWhiteSpace(post.Url) ||
                    post.Url.StartsWith("https://pbs.twimg.com/media") == false ||
                    post.Url.Contains("format=") == false ||
                    post.Url.Contains("name=") == false)
                {
                    context.WriteLine("# 跳過 {0}，因為連結不符合條件", post.Url);
                    continue;
                }

                // DownloadTime from the parameter is passed to the helper with each post; an empty
                // DownloadFile in the result is read below as already downloaded.
                var result = await _twitterHelper.DownloadImageAsync(post, parameter.DownloadTime, cancellationToken);
                if (string.IsNullOrWhiteSpace(post.PostTime)) context.WriteLine("# 貼圖連結: {0}", post.Url);
                else context.WriteLine("# 貼圖連結: {0}，發布時間: {1}", post.Url, post.PostTime);
                if (string.IsNullOrWhiteSpace(result.DownloadFile))
                {
                    context.WriteLine("# 跳過 {0}，已下載", post.Url);
                    continue;
                }

                context.WriteLine("# 貼圖路徑: {0}", result.DownloadFile);
                context.WriteLine("# 貼圖大小: {0}", result.DownloadBytes?.GetByteText());
                downloadCount++;
                // Each newly saved image is notified on its own, right after it is counted.
                await _twitterNotifyHelper.SendAsync(result, cancellationToken);
            }

            // Clamps the long counter to int for the notification call; e.g. 3 new files give
            // count 3, while zero new files sends nothing.
            int count = downloadCount > int.MaxValue ? int.MaxValue : Convert.ToInt32(downloadCount);
            if (count == 0 || string.IsNullOrWhiteSpace(parameter.User)) return;
            await _twitterNotifyHelper.SendDownloadAsync(parameter.User, count, cancellationToken);
        }

        /// <summary>
        /// 下載影片工作
        /// </summary>
        /// <param name="context">語境</param>
        /// <param name="parameter">參數</param>
        /// <param name="cancellationToken">權杖</param>
        public async Task DownloadVideoAsync(PerformContext context, TwitterDownloadParameter parameter, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(parameter.User))
            {
                context.WriteLine("# 發布者為空，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            var progress = context.WriteProgressBar();
            long downloadCount = 0;
            foreach (var post in parameter.Posts.WithProgress(progress))
            {
                if (cancellationToken.IsCancellationRequested) break;
                // Only links starting with the video.twimg.com amplify_video path are passed on;
                // any other URL, or a blank one, is logged and skipped.
                if (string.IsNullOrWhiteSpace(post.Url) ||
                    post.Url.StartsWith("https://video.twimg.com/amplify_video") == false)
                {
                    context.WriteLine("# 跳過 {0}，因為連結不符合條件", post.Url);
                    continue;
                }

                context.WriteLine("# 影片連結: {0}", post.Url);
                var downloadVideoModel = await _twitterHelper.DownloadVideoAsync(post, cancellationToken);
                // The helper returns a size; only a value above zero counts as a new download, so
                // null or zero is logged as already downloaded.
                if (downloadVideoModel is > 0)
                {
                    context.WriteLine("# 影片大小: {0}", downloadVideoModel?.GetByteText());
                    downloadCount++;
                }
                else
                {
                    context.WriteLine("# 跳過 {0}，已下載", post.Url);
                }
            }

            int count = downloadCount > int.MaxValue ? int.MaxValue : Convert.ToInt32(downloadCount);
            if (count == 0 || string.IsNullOrWhiteSpace(parameter.User)) return;
            await _twitterNotifyHelper.SendDownloadAsync(parameter.User, count, cancellationToken);
        }
    }
}
