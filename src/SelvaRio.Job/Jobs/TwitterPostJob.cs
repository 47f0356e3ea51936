/*
 * Hangfire work that reads the post timeline of a user, a community or the recommendation feed
 * through the logged-in session helper. The user and community methods scroll until the timeline
 * ends, cancellation or the work limit, re-enqueuing themselves with a longer limit on timeout.
 * They then record the count of collected images and videos, queue download jobs and send a read
 * notification. A run that collects no images and skipped none fails. PostAsync first resolves
 * stored settings from the record helper when called without Directory or UserName. The
 * recommendation method instead passes each post with a user to the notifier until the feed ends.
 */
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using Microsoft.Extensions.Options;
using NET.Extensions;
using Twitter.Helper;
using Twitter.Helper.Extensions;
using Twitter.Helper.Models;
using Twitter.Helper.Options;
using Twitter.Job.Extensions;
using Twitter.Job.Parameters;

namespace Twitter.Job.Jobs;

/// <summary>
/// Each working path checks the Synology Chat webhook before logging in and deletes its own job
/// when it is blank.
/// </summary>
internal class TwitterPostJob : ITwitterPostJob
{
    #region 建構式

    /// <summary>
    /// 連結功能設定檔物件。
    /// </summary>
    private readonly IOptions<TwitterOption> _options;

    /// <summary>
    /// Twitter 的工作階段商務邏輯物件。
    /// </summary>
    private readonly ITwitterHelper _twitterHelper;

    /// <summary>
    /// Synology Chat 的通知商務邏輯物件。
    /// </summary>
    private readonly ITwitterNotifyHelper _twitterNotifyHelper;

    /// <summary>
    /// Database 的記錄商務邏輯物件。
    /// </summary>
    private readonly ITwitterRecordHelper _twitterRecordHelper;

    /// <summary>
    /// 初始化貼文工作物件。
    /// </summary>
    /// <param name="options">功能設定檔。</param>
    /// <param name="twitterHelper">介接的 Twitter 的工作階段商務邏輯物件。</param>
    /// <param name="twitterNotifyHelper">採用 Synology Chat 通知的通知商務邏輯物件。</param>
    /// <param name="twitterRecordHelper">Database 的記錄商務邏輯物件。</param>
    public TwitterPostJob(IOptions<TwitterOption> options, ITwitterHelper twitterHelper, ITwitterNotifyHelper twitterNotifyHelper, ITwitterRecordHelper twitterRecordHelper)
    {
        _options = options;
        _twitterHelper = twitterHelper;
        _twitterNotifyHelper = twitterNotifyHelper;
        _twitterRecordHelper = twitterRecordHelper;
    }

    /// <inheritdoc/>
    public async Task CommunityPostAsync(PerformContext? context, TwitterCommunityPostParameter parameter, CancellationToken cancellationToken = default)
    {
        // CommunityPostAsync has no lookup phase, so CommunityId must already be set.
        var progressBar = context!.WriteProgressBar();
        var downloadTime = DateTimeOffset.Now;
        var exceptionQueue = new Queue<Exception>();

        if (string.IsNullOrWhiteSpace(parameter.CommunityId))
        {
            context!.WriteLine("# 社群編號為空，刪除任務");
            BackgroundJob.Delete(context?.BackgroundJob.Id);
            return;
        }

        // 採用 Synology Chat 的 Webhook 進行回應
        if (string.IsNullOrWhiteSpace(_options.Value.SynologyChatWebhook))
        {
            context!.WriteLine("# 通知用的 Webhook 為空，刪除任務");
            BackgroundJob.Delete(context?.BackgroundJob.Id);
            return;
        }

        // 顯示登入資訊
        context!.WriteLine("# 使用者: {0}", _options.Value.LoginName);
        context!.WriteLine("# 連結: https://x.com/i/communities/{0}", parameter.CommunityId);

        // 啟動登入工作階段
        await _twitterHelper.LoginAsync(true);

        // 下載貼文路徑
        #region 抓取貼文

        // 嘗試抓取圖片連結
        var (skipCount, posts) = await _twitterHelper.GetCommunityPostAsync(parameter.CommunityId, cancellationToken);

        // The first page gives the starting image and video lists; later scrolls append to them.
        var postList = posts?.ToList() ?? [];
        var postVideoList = await _twitterHelper.GetPostVideoAsync(parameter.CommunityId, cancellationToken).ToListAsync();
        var postSkipCount = skipCount;

        // 顯示尚未讀取的數量資訊
        context!.WriteLine("# 讀取: {0} 張，已下載: {1} 張，貼文率: {2}", posts?.Count(), skipCount, _twitterHelper.GetPostPercentText());

        #endregion

        while (_twitterHelper.TimelineEnd is false && cancellationToken.IsCancellationRequested is false)
        {
            var workTime = DateTimeOffset.Now - downloadTime;
            // Progress is elapsed time over the TimeSpan limit, capped at 100: 4 of 8 minutes
            // gives 50.
            var progress = Math.Min(workTime.TotalMilliseconds * 100 / parameter.WorkDurationLimit.TotalMilliseconds, 100);
            try
            {
                progressBar.SetValue(progress);
            }
            catch
            {
                exceptionQueue.Enqueue(new($"# 設定進度條錯誤，設定值為 {progress} %"));
            }

            if (workTime > parameter.WorkDurationLimit)
            {
                context!.WriteLine("# 讀取超過 {0} 分鐘", parameter.WorkDurationLimit.TotalMinutes);

                // 增加執行時間
                var increase = TimeSpan.FromMinutes(_options.Value.IncreaseWorkDuration);
                // The increase adds to the current limit and is written before the enqueue because
                // Hangfire stores the arguments at that moment; breaking out still runs the record
                // insert, downloads and notification below for what was collected.
                parameter.WorkDurationLimit = parameter.WorkDurationLimit.Add(increase);

                // 重起繪圖工作
                BackgroundJob.Enqueue<ITwitterPostJob>(job => job.CommunityPostAsync(null, parameter, cancellationToken));
                break;
            }

            try
            {
                // 嘗試抓取圖片連結
                (skipCount, posts) = await _twitterHelper.ScrollCommunityPostAsync(parameter.TimelineEndByHistory, cancellationToken);
                postList.AddRange(posts ?? []);
                postVideoList.AddRange(await _twitterHelper.GetPostVideoAsync(parameter.CommunityId, cancellationToken));
                postSkipCount += skipCount;

                // 顯示尚未讀取的數量資訊
                context!.WriteLine("# 讀取: {0} 張，已下載: {1} 張，累計 {2} 張，貼文率: {3}", posts?.Count(), skipCount, postList.Count, _twitterHelper.GetPostPercentText());
            }
            catch (Exception ex)
            {
                // A failed scroll is queued and retried on the next pass; its log line is skipped
                // because it sits inside the try.
                exceptionQueue.Enqueue(ex);
            }
        }

        // 成功讀取資料的時候，紀錄讀取的數量
        await _twitterRecordHelper.InsertAsync(new()
        {
            User = parameter.CommunityId!,
            Count = postList.Count + postVideoList.Count,
            Type = Helper.Enums.PostType.Post,
        }, cancellationToken);

        // 進行圖片下載的工作
        if (postList.Count > 0)
        {
            // Medias and IsCommunity are not set on this download parameter, and the read
            // notification reports the image count only.
            BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadImageAsync(null, new()
            {
                User = parameter.CommunityId,
                Posts = postList,
                DownloadTime = downloadTime,
            }, cancellationToken));

            // 傳送記錄下來的通知
            await _twitterNotifyHelper.SendReadCommunityAsync(parameter.CommunityId!, postList.Count, cancellationToken);
        }
        else if (postSkipCount == 0)
        {
            // With no images collected and none skipped the run counts as failed, even when videos
            // were found and queued.
            exceptionQueue.Enqueue(new("沒有新的貼文，也沒有已下載的圖片"));
        }

        // 進行影片下載的工作
        if (postVideoList.Count > 0)
        {
            BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadVideoAsync(null, new()
            {
                User = parameter.CommunityId,
                Posts = postVideoList,
                DownloadTime = downloadTime,
            }, cancellationToken));
        }

        // 輸出並結束本次的訪問
        if (exceptionQueue.Count > 0)
        {
            while (exceptionQueue.Count > 0)
            {
                context!.WriteLine("# 錯誤: {0}", exceptionQueue.Dequeue().Message);
            }

            // Downloads and notification happen before this throw; the job then falls under the
            // five retries declared on ITwitterPostJob.
            throw new("讀取貼文的過程中發生錯誤");
        }
    }

    /// <inheritdoc/>
    public async Task PostAsync(PerformContext? context, TwitterPostParameter parameter, CancellationToken cancellationToken = default)
    {
        // Lookup phase: the stored record for User from the record helper is mapped into a full
        // post parameter and queued with TimelineEndByHistory off.
        if (string.IsNullOrWhiteSpace(parameter.Directory) || string.IsNullOrWhiteSpace(parameter.UserName))
        {
            if (string.IsNullOrWhiteSpace(parameter.User))
            {
                throw new("發布者為空");
            }

            var model = await _twitterRecordHelper.GetUpdateAsync(parameter.User, cancellationToken);
            var updateParameter = model.Map<TwitterRecordUpdateModel, TwitterPostParameter>();
            updateParameter.TimelineEndByHistory = false;

            // 重起繪圖工作
            BackgroundJob.Enqueue<ITwitterPostJob>(job => job.PostAsync(null, updateParameter, cancellationToken));
        }
        else
        {
            var progressBar = context!.WriteProgressBar();
            var downloadTime = DateTimeOffset.Now;
            var exceptionQueue = new Queue<Exception>();

            if (string.IsNullOrWhiteSpace(parameter.UserName))
            {
                context!.WriteLine("# 發布者為空，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            // 採用 Synology Chat 的 Webhook 進行回應
            if (string.IsNullOrWhiteSpace(_options.Value.SynologyChatWebhook))
            {
                context!.WriteLine("# 通知用的 Webhook 為空，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            // 顯示登入資訊
            context!.WriteLine("# 使用者: {0}", _options.Value.LoginName);
            context!.WriteLine("# 連結: https://x.com/{0}", parameter.UserName);

            // 啟動登入工作階段
            await _twitterHelper.LoginAsync(true);

            // 下載貼文路徑
            #region 抓取貼文

            // 嘗試抓取圖片連結
            var (maxPost, skipCount, posts) = await _twitterHelper.GetPostAsync(parameter.UserName, cancellationToken);
            var postList = posts?.ToList() ?? [];
            // postLength is the digit count of the estimate and pads the logged counts, e.g. an
            // estimate of 1500 pads 37 to 0037.
            var postLength = Convert.ToString(maxPost).Length;
            var postVideoList = await _twitterHelper.GetPostVideoAsync(parameter.UserName, cancellationToken).ToListAsync();
            var postSkipCount = skipCount;

            // 顯示尚未讀取的數量資訊
            context!.WriteLine("# 預估: {0} 張", maxPost);
            context!.WriteLine("# 讀取: {0} 張，已下載: {1} 張，貼文率: {2}", posts?.Count().ToString().PadLeft(postLength, '0'), skipCount.ToString().PadLeft(postLength, '0'), _twitterHelper.GetPostPercentText());

            #endregion

            while (_twitterHelper.TimelineEnd is false && cancellationToken.IsCancellationRequested is false)
            {
                var workTime = DateTimeOffset.Now - downloadTime;
                var progress = Math.Min(workTime.TotalMilliseconds * 100 / parameter.WorkDurationLimit.TotalMilliseconds, 100);
                try
                {
                    progressBar.SetValue(progress);
                }
                catch
                {
                    exceptionQueue.Enqueue(new($"# 設定進度條錯誤，設定值為 {progress} %"));
                }

                // Same timeout handling as CommunityPostAsync: the limit grows by
                // IncreaseWorkDuration and the complete parameter is re-enqueued, so the follow-up
                // job skips the lookup phase.
                if (workTime > parameter.WorkDurationLimit)
                {
                    context!.WriteLine("# 讀取超過 {0} 分鐘", parameter.WorkDurationLimit.TotalMinutes);

                    // 增加執行時間
                    var increase = TimeSpan.FromMinutes(_options.Value.IncreaseWorkDuration);
                    parameter.WorkDurationLimit = parameter.WorkDurationLimit.Add(increase);

                    // 重起繪圖工作
                    BackgroundJob.Enqueue<ITwitterPostJob>(job => job.PostAsync(null, parameter, cancellationToken));
                    break;
                }

                try
                {
                    // 嘗試抓取圖片連結
                    (skipCount, posts) = await _twitterHelper.ScrollPostAsync(parameter.TimelineEndByHistory, cancellationToken);
                    postList.AddRange(posts ?? []);
                    postVideoList.AddRange(await _twitterHelper.GetPostVideoAsync(parameter.UserName, cancellationToken));
                    postSkipCount += skipCount;

                    // 顯示尚未讀取的數量資訊
                    context!.WriteLine("# 讀取: {0} 張，已下載: {1} 張，累計 {2} 張，貼文率: {3}", posts?.Count().ToString().PadLeft(postLength, '0'), skipCount.ToString().PadLeft(postLength, '0'), postList.Count.ToString().PadLeft(postLength, '0'), _twitterHelper.GetPostPercentText());
                }
                catch (Exception ex)
                {
                    exceptionQueue.Enqueue(ex);
                }
            }

            // 成功讀取資料的時候，紀錄讀取的數量
            await _twitterRecordHelper.InsertAsync(new()
            {
                User = parameter.UserName!,
                Count = postList.Count + postVideoList.Count,
                Type = Helper.Enums.PostType.Post,
            }, cancellationToken);

            // 進行圖片下載的工作
            if (postList.Count > 0)
            {
                // Same outcome rules as CommunityPostAsync, with the notification sent through
                // SendReadAsync for UserName.
                BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadImageAsync(null, new()
                {
                    User = parameter.UserName,
                    Posts = postList,
                    DownloadTime = downloadTime,
                }, cancellationToken));

                // 傳送記錄下來的通知
                await _twitterNotifyHelper.SendReadAsync(parameter.UserName!, postList.Count, cancellationToken);
            }
            else if (postSkipCount == 0)
            {
                exceptionQueue.Enqueue(new("沒有新的貼文，也沒有已下載的圖片"));
            }

            // 進行影片下載的工作
            if (postVideoList.Count > 0)
            {
                BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadVideoAsync(null, new()
                {
                    User = parameter.UserName,
                    Posts = postVideoList,
                    DownloadTime = downloadTime,
                }, cancellationToken));
            }

            // 輸出並結束本次的訪問
            if (exceptionQueue.Count > 0)
            {
                while (exceptionQueue.Count > 0)
                {
                    context!.WriteLine("# 錯誤: {0}", exceptionQueue.Dequeue().Message);
                }

                throw new("讀取貼文的過程中發生錯誤");
            }
        }
    }

    /// <inheritdoc/>
    public async Task RecommendPostAsync(PerformContext? context, CancellationToken cancellationToken = default)
    {
        // 採用 Synology Chat 的 Webhook 進行回應
        if (string.IsNullOrWhiteSpace(_options.Value.SynologyChatWebhook))
        {
            // The recommendation job takes no parameter, so the webhook is the only precondition.
            context!.WriteLine("# 通知用的 Webhook 為空，刪除任務");
            BackgroundJob.Delete(context?.BackgroundJob.Id);
            return;
        }

        // 啟動登入工作階段
        await _twitterHelper.LoginAsync(true);

        // 下載貼文路徑
        #region 抓取貼文

        // 嘗試抓取貼文
        var posts = await _twitterHelper.GetRecommendPostAsync(cancellationToken);

        #endregion

        // There is no work limit or progress bar here: the loop runs until the feed reports its
        // end or the token is cancelled, notifying each post with a non-blank PostUser and then
        // scrolling for the next batch; a null batch is treated as empty.
        while (_twitterHelper.TimelineEnd is false && cancellationToken.IsCancellationRequested is false)
        {
            foreach (var post in posts ?? [])
            {
                if (cancellationToken.IsCancellationRequested) break;

                if (string.IsNullOrWhiteSpace(post.PostUser) is false)
                {
                    // 傳送記錄下來的通知
                    await _twitterNotifyHelper.SendAsync(post, cancellationToken);
                    context!.WriteLine("# 通知: {0}", post.PostUser);
                }
            }

            // 嘗試抓取貼文連結
            posts = await _twitterHelper.ScrollRecommendPostAsync(cancellationToken);
        }
    }

    #endregion
}
