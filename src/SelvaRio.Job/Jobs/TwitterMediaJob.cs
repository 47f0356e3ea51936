/*
 * Hangfire work for reading a user's or a community's media timeline. Each method has two phases:
 * a call missing Directory or the user or community ID only loads stored settings through the
 * media helper and re-enqueues itself with them. A complete call logs in, scrolls until media
 * appears and draws queued images one per round in classification order. It then keeps scrolling
 * for new posts until the timeline ends, the token is cancelled or the time limit passes.
 * Collected images and videos go to download jobs, a read notification may be sent, and errors
 * gathered along the way fail the job at the end.
 */
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using Microsoft.Extensions.Options;
using NET.Extensions;
using Twitter.Helper;
using Twitter.Helper.Extensions;
using Twitter.Helper.Options;
using Twitter.Job.Parameters;

namespace Twitter.Job.Jobs;

/// <summary>
/// 抓取貼文圖片後，把它繪製成漫畫的工作。
/// </summary>
internal class TwitterMediaJob : ITwitterMediaJob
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
    /// Twitter 的媒體商務邏輯物件。
    /// </summary>
    private readonly ITwitterMediaHelper _twitterMediaHelper;

    /// <summary>
    /// Twitter 的通知商務邏輯物件。
    /// </summary>
    private readonly ITwitterNotifyHelper _twitterNotifyHelper;

    /// <summary>
    /// 初始化媒體工作物件。
    /// </summary>
    /// <param name="options">功能設定檔。</param>
    /// <param name="twitterHelper">介接的 Twitter 的工作階段商務邏輯物件。</param>
    /// <param name="twitterMediaHelper">介接的 Twitter 的媒體商務邏輯物件。</param>
    /// <param name="twitterNotifyHelper">介接的 Twitter 的通知商務邏輯物件。</param>
    public TwitterMediaJob(IOptions<TwitterOption> options, ITwitterHelper twitterHelper, ITwitterMediaHelper twitterMediaHelper, ITwitterNotifyHelper twitterNotifyHelper)
    {
        _options = options;
        _twitterHelper = twitterHelper;
        _twitterMediaHelper = twitterMediaHelper;
        _twitterNotifyHelper = twitterNotifyHelper;
    }

    /// <inheritdoc/>
    public async Task MediaAsync(PerformContext? context, TwitterMediaParameter parameter, CancellationToken cancellationToken = default)
    {
        // A request without Directory or UserName is a lookup: it needs User, loads the stored
        // update model for it, maps it into a full parameter with TimelineEndByHistory off and
        // queues that as a new job, reading nothing itself.
        if (string.IsNullOrWhiteSpace(parameter.Directory) || string.IsNullOrWhiteSpace(parameter.UserName))
        {
            if (string.IsNullOrWhiteSpace(parameter.User))
            {
                throw new("發布者為空");
            }

            var model = await _twitterMediaHelper.GetUpdateAsync(parameter.User, cancellationToken);
            var updateParameter = model.Map<TwitterMediaParameter>();
            updateParameter.TimelineEndByHistory = false;

            // 重起繪圖工作
            BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.MediaAsync(null, updateParameter, cancellationToken));
        }
        else
        {
            var progressBar = context!.WriteProgressBar();
            var downloadTime = DateTimeOffset.Now;
            var exceptionQueue = new Queue<Exception>();

            if (string.IsNullOrWhiteSpace(parameter.UserName))
            {
                context!.WriteLine("# 發布者為空，刪除任務");
                // BackgroundJob.Delete marks this job deleted in Hangfire, and the method returns
                // without throwing.
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            // 繪圖工作的儲存路徑是空的
            if (string.IsNullOrWhiteSpace(_options.Value.SaveLocation))
            {
                context!.WriteLine("# 存放的根目錄為空，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            // 未提供 Webhook
            if (string.IsNullOrWhiteSpace(_options.Value.SynologyChatWebhook))
            {
                context!.WriteLine("# 沒有 Synology Chat 的 Webhook 回應，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            // 顯示登入資訊
            context!.WriteLine("# 使用者: {0}", _options.Value.LoginName);
            context!.WriteLine("# 連結: https://x.com/{0}/media", parameter.UserName);

            // 啟動登入工作階段，等待完成
            await _twitterHelper.LoginAsync();

            // 進度條走兩輪
            while (_twitterHelper.MediaEmpty is true && _twitterHelper.TimelineEnd is false)
            {
                // 還沒運轉就走 1 % 的進度
                if (_twitterHelper.MediaEmpty) progressBar.SetValue(1);
                // Scrolling repeats until the helper reports media or the timeline's end;
                // meanwhile the bar stays at 1%.
                await _twitterHelper.ScrollMediaAsync(parameter.TimelineEndByHistory, cancellationToken);
            }

            // 回到第一輪
            await _twitterHelper.BackToLastMediaAsync(cancellationToken);

            // 依分類排定圖片數量
            var classify = await _twitterMediaHelper.GetMediaAsync(parameter.UserName, cancellationToken);
            // classify holds the stored classification for this user and imageList the images the
            // session currently holds; both are reloaded after each drawn image.
            var imageList = await _twitterHelper.GetImagesAsync();

            // 看看是不是要繪圖
            if (imageList.Any())
            {
                context!.WriteLine("# 繪製: {0}", string.Join("、", _twitterHelper.GetDrawSetting(classify)));
                while (imageList.Any())
                {
                    // Each round draws at most one post: the first classification entry, in the
                    // helper's queue order, that yields images and has an ID matching a post in
                    // imageList.
                    var imageCount = imageList.Count;
                    foreach (var media in _twitterHelper.GetQueueClassifys(classify))
                    {
                        if (cancellationToken.IsCancellationRequested) break;

                        // 依優先順序排列
                        if (media.Value.TryGetValue(out var images) is false || images!.Any() is false) continue;
                        // images holds post IDs; the first post in imageList whose PostId is among
                        // them is chosen.
                        var post = imageList.FirstOrDefault(x => images.Contains(x.PostId));
                        if (post is null) continue;

                        context!.WriteLine("# 類別: {0} x {1} = {2} + {3}", post.MediaType, post.PostUser, post.PostId, post.MediaLocation);
                        // Rating is zero-padded to four characters, e.g. 7 prints as 0007, and the
                        // last value is width times height, e.g. 1200 × 800 = 960000.
                        context!.WriteLine("# 評價: {0}，長度: {1} = {2} × {3} = {4}", $"{post.PostRating}".PadLeft(4, '0'), post.PostLength, post.MediaWidth, post.MediaHeight, post.MediaWidth * post.MediaHeight);
                        context!.WriteLine("# 來源: {0}", post.MediaUrl);
                        context!.WriteLine("# 內容: {0}", post.PostUrl);
                        context!.WriteLine();

                        // Preparation and conversion share one try, so a failure in either is
                        // queued and the post still goes to DeleteByPostAsync. The directory is
                        // SaveLocation/UserName, and conversion runs with isCommunity false.
                        try
                        {
                            // 指定存放的目錄填入作者編號和名稱
                            var directory = $"{_options.Value.SaveLocation}/{parameter.UserName}";

                            // 準備好下載工作
                            await _twitterHelper.PrepareDownloadAsync(directory, cancellationToken);

                            // 把撿查與轉換獨立分工，避免佔用資源繪圖
                            await _twitterMediaHelper.ConvertAsync(post, directory, parameter.Medias?.Where(x => x.Credential is not null || x.Account is not null), false, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            exceptionQueue.Enqueue(ex);
                        }

                        // 單一媒體只用單一份檔案、記錄裡的資料刪除過期類別
                        await _twitterMediaHelper.DeleteByPostAsync(post, cancellationToken);
                        // classify is reloaded so the next round works from the current stored
                        // classification.
                        classify = await _twitterMediaHelper.GetMediaAsync(parameter.UserName, cancellationToken);

                        // 一批只處理一個媒體
                        break;
                    }

                    // 重新整理清單，這一輪沒有刪除任何媒體（不在分類中或已取消）就結束繪圖
                    imageList = await _twitterHelper.GetImagesAsync();
                    // Drawing continues only while the list shrinks: 5 images before a round and 4
                    // after means another round, while 5 again (no match, a cancelled round or
                    // nothing removed) ends drawing.
                    if (imageList.Count >= imageCount) break;
                }
            }
            else
            {
                context!.WriteLine("# 繪製: 媒體清單為空");
            }

            // 下載貼文路徑
            #region 抓取貼文

            // 嘗試抓取貼文路徑
            var (skipCount, posts) = await _twitterHelper.GetMediaAsync(parameter.UserName, cancellationToken);
            // Reading starts from the helper's first page for the user; skipCount, logged as
            // already downloaded, accumulates in postSkipCount for the notification decision.
            var postList = posts?.ToList() ?? [];
            var postVideoList = await _twitterHelper.GetPostVideoAsync(parameter.UserName, cancellationToken).ToListAsync();
            var postSkipCount = skipCount;

            // 顯示尚未讀取的數量資訊
            context!.WriteLine("# 讀取: {0} 張，已下載: {1} 張，貼文率: {2}", posts?.Count(), skipCount, _twitterHelper.GetMediaPercentText());

            #endregion

            // The clock started before drawing, so drawing time counts against the work limit
            // checked inside this loop.
            while (_twitterHelper.TimelineEnd is false && cancellationToken.IsCancellationRequested is false)
            {
                var workTime = DateTimeOffset.Now - downloadTime;
                // Here the limit is an int of milliseconds.
                var limit = parameter.WorkDurationLimit;
                if (limit < 0)
                {
                    // 因為 parameter.WorkDurationLimit 這參數值未初始化，會變成 0
                    // 不好直接賦值，因此只好解析 null 安全的一次轉換找出可用的值
                    using var connection = JobStorage.Current.GetConnection();
                    // A negative limit is looked up in the job's stored Hangfire state data under
                    // WorkDurationLimit; if absent, the parameter's limit is set to
                    // IncreaseWorkDuration minutes in milliseconds, e.g. 10 minutes gives 600000.
                    var stateData = connection.GetStateData(context!.BackgroundJob.Id)?.Data;
                    if (stateData?.TryGetValue("WorkDurationLimit", out var durationValue) is true)
                    {
                        limit = Convert.ToInt32(durationValue);
                    }
                    // 假如真的都沒有套出來就重新設定
                    else
                    {
                        // 初始化執行時間
                        var increase = TimeSpan.FromMinutes(_options.Value.IncreaseWorkDuration);
                        parameter.WorkDurationLimit = (int)increase.TotalMilliseconds;
                    }
                }

                // 把繪圖的偵錯拿掉，快速抓取媒體
                var progress = Math.Min(workTime.TotalMilliseconds * 100 / limit, 100);
                try
                {
                    // Progress is elapsed time over the limit, capped at 100: 3 minutes against
                    // 600000 ms gives 30. A failure to set the bar is queued instead of stopping
                    // the loop.
                    progressBar.SetValue(progress);
                }
                catch
                {
                    exceptionQueue.Enqueue(new($"# 設定進度條錯誤，設定值為 {progress} %"));
                }

                if (workTime.TotalMilliseconds > limit)
                {
                    // The minutes shown use integer division, so 90000 ms prints as 1.
                    context!.WriteLine("# 讀取超過 {0} 分鐘", limit / TimeSpan.MillisecondsPerMinute);

                    // 增加執行時間
                    var increase = TimeSpan.FromMinutes(_options.Value.IncreaseWorkDuration);
                    // The limit is replaced by one IncreaseWorkDuration rather than added to, and
                    // is set before the enqueue because Hangfire serializes the arguments when
                    // queuing. The follow-up job has Directory and UserName, so it skips the
                    // lookup phase, and posts read so far still go to the download jobs below.
                    parameter.WorkDurationLimit = (int)increase.TotalMilliseconds;

                    // 重起繪圖工作
                    BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.MediaAsync(null, parameter, cancellationToken));
                    break;
                }

                try
                {
                    // 嘗試抓取貼文路徑
                    (skipCount, posts) = await _twitterHelper.ScrollMediaAsync(parameter.TimelineEndByHistory, cancellationToken);
                    // A failed scroll is queued and retried on the next pass; posts and skipCount
                    // then keep the previous pass's values in the log line.
                    postList.AddRange(posts ?? []);
                    postVideoList.AddRange(await _twitterHelper.GetPostVideoAsync(parameter.UserName, cancellationToken));
                    postSkipCount += skipCount;
                }
                catch (Exception ex)
                {
                    exceptionQueue.Enqueue(ex);
                }

                // 顯示尚未讀取的數量資訊
                context!.WriteLine("# 讀取: {0} 張，已下載: {1} 張，累計 {2} 張，貼文率: {3}", posts?.Count(), skipCount, postList.Count, _twitterHelper.GetMediaPercentText());
            }

            // 進行下載檔案的工作
            if (postList.Count > 0)
            {
                // Images and videos go to separate download jobs, each queued only when non-empty;
                // the image job carries Medias for the conversion filter.
                BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadImageAsync(null, new()
                {
                    User = parameter.UserName,
                    Medias = parameter.Medias,
                    Posts = postList,
                    DownloadTime = downloadTime,
                }, cancellationToken));
            }

            if (postVideoList.Count > 0)
            {
                BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadVideoAsync(null, new()
                {
                    User = parameter.UserName,
                    Posts = postVideoList,
                    DownloadTime = downloadTime,
                }, cancellationToken));
            }

            // 紀錄讀取總和量
            var postTotal = imageList.Count + postList.Count;

            // 傳送記錄下來的通知
            var notify = true;
            // In debug mode a notification goes out only when some posts were skipped and nothing
            // is left, neither undrawn images nor new posts, and it reports postList.Count; e.g.
            // skip 3, imageList 0, postList 0 notifies with 0. Outside debug mode it always
            // notifies with imageList.Count + postList.Count.
            if (_options.Value.DebugMode)
            {
                // 沒有新貼文就不再通知
                if (postSkipCount is 0) notify = false;
                // 有繪圖結果就不再通知被略過剩餘數量
                else if (postTotal > 0) notify = false;

                postTotal = postList.Count;
            }
            if (notify) await _twitterNotifyHelper.SendReadAsync(parameter.UserName!, postTotal, cancellationToken);

            // 輸出並結束本次的訪問
            if (exceptionQueue.Count > 0)
            {
                while (exceptionQueue.Count > 0)
                {
                    context!.WriteLine("# 錯誤: {0}", exceptionQueue.Dequeue().Message);
                }

                // The throw comes after downloads are queued and the notification sent, so
                // collected work is kept; the failed job then falls under the five retries
                // declared on ITwitterMediaJob.
                throw new("讀取媒體的過程中發生錯誤");
            }
        }
    }

    /// <inheritdoc/>
    public async Task CommunityMediaAsync(PerformContext? context, TwitterCommunityMediaParameter parameter, CancellationToken cancellationToken = default)
    {
        // Same two-phase shape as MediaAsync, keyed by CommunityId: an incomplete request loads
        // stored settings for User through the media helper and re-enqueues itself.
        if (string.IsNullOrWhiteSpace(parameter.Directory) || string.IsNullOrWhiteSpace(parameter.CommunityId))
        {
            if (string.IsNullOrWhiteSpace(parameter.User))
            {
                throw new("發布者為空");
            }

            var model = await _twitterMediaHelper.GetUpdateAsync(parameter.User, cancellationToken);
            var updateParameter = model.Map<TwitterCommunityMediaParameter>();
            updateParameter.TimelineEndByHistory = false;

            // 重起繪圖工作
            BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.CommunityMediaAsync(null, updateParameter, cancellationToken));
        }
        else
        {
            var progressBar = context!.WriteProgressBar();
            var downloadTime = DateTimeOffset.Now;
            var exceptionQueue = new Queue<Exception>();

            if (string.IsNullOrWhiteSpace(parameter.CommunityId))
            {
                context!.WriteLine("# 發布者為空，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            // 繪圖工作的儲存路徑是空的
            if (string.IsNullOrWhiteSpace(_options.Value.SaveLocation))
            {
                context!.WriteLine("# 存放的根目錄為空，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            // 未提供 Webhook
            if (string.IsNullOrWhiteSpace(_options.Value.SynologyChatWebhook))
            {
                context!.WriteLine("# 沒有 Synology Chat 的 Webhook 回應，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            // 顯示登入資訊
            context!.WriteLine("# 使用者: {0}", _options.Value.LoginName);
            context!.WriteLine("# 連結: https://x.com/i/communities/{0}/media", parameter.CommunityId);

            // 啟動登入工作階段，等待完成
            await _twitterHelper.LoginAsync();

            // 進度條走兩輪
            while (_twitterHelper.MediaEmpty is true && _twitterHelper.TimelineEnd is false)
            {
                // 還沒運轉就走 1 % 的進度
                if (_twitterHelper.MediaEmpty) progressBar.SetValue(1);
                // The community scroll is used to wait for media; drawing below saves under
                // SaveLocation/CommunityId with isCommunity false.
                await _twitterHelper.ScrollCommunityMediaAsync(parameter.TimelineEndByHistory, cancellationToken);
            }

            // 回到第一輪
            await _twitterHelper.BackToLastMediaAsync(cancellationToken);

            // 依分類排定圖片數量
            var classify = await _twitterMediaHelper.GetMediaAsync(parameter.CommunityId, cancellationToken);
            var imageList = await _twitterHelper.GetImagesAsync();

            // 看看是不是要繪圖
            if (imageList.Any())
            {
                context!.WriteLine("# 繪製: {0}", string.Join("、", _twitterHelper.GetDrawSetting(classify)));
                while (imageList.Any())
                {
                    var imageCount = imageList.Count;
                    foreach (var media in _twitterHelper.GetQueueClassifys(classify))
                    {
                        if (cancellationToken.IsCancellationRequested) break;

                        // 依優先順序排列
                        if (media.Value.TryGetValue(out var images) is false || images!.Any() is false) continue;
                        var post = imageList.FirstOrDefault(x => images.Contains(x.PostId));
                        if (post is null) continue;

                        context!.WriteLine("# 類別: {0} x {1} = {2} + {3}", post.MediaType, post.PostUser, post.PostId, post.MediaLocation);
                        context!.WriteLine("# 評價: {0}，長度: {1} = {2} × {3} = {4}", $"{post.PostRating}".PadLeft(4, '0'), post.PostLength, post.MediaWidth, post.MediaHeight, post.MediaWidth * post.MediaHeight);
                        context!.WriteLine("# 來源: {0}", post.MediaUrl);
                        context!.WriteLine("# 內容: {0}", post.PostUrl);
                        context!.WriteLine();

                        try
                        {
                            // 指定存放的目錄填入作者編號和名稱
                            var directory = $"{_options.Value.SaveLocation}/{parameter.CommunityId}";

                            // 準備好下載工作
                            await _twitterHelper.PrepareDownloadAsync(directory, cancellationToken);

                            // 把撿查與轉換獨立分工，避免佔用資源繪圖
                            await _twitterMediaHelper.ConvertAsync(post, directory, parameter.Medias?.Where(x => x.Credential is not null || x.Account is not null), false, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            exceptionQueue.Enqueue(ex);
                        }

                        // 單一媒體只用單一份檔案、記錄裡的資料刪除過期類別
                        await _twitterMediaHelper.DeleteByPostAsync(post, cancellationToken);
                        classify = await _twitterMediaHelper.GetMediaAsync(parameter.CommunityId, cancellationToken);

                        // 一批只處理一個媒體
                        break;
                    }

                    // 重新整理清單，這一輪沒有刪除任何媒體（不在分類中或已取消）就結束繪圖
                    imageList = await _twitterHelper.GetImagesAsync();
                    if (imageList.Count >= imageCount) break;
                }
            }
            else
            {
                context!.WriteLine("# 繪製: 媒體清單為空");
            }

            // 下載貼文路徑
            #region 抓取貼文

            // 嘗試抓取貼文路徑
            var (skipCount, posts) = await _twitterHelper.GetCommunityMediaAsync(parameter.CommunityId, cancellationToken);
            var postList = posts?.ToList() ?? [];
            var postVideoList = await _twitterHelper.GetPostVideoAsync(parameter.CommunityId, cancellationToken).ToListAsync();
            var postSkipCount = skipCount;

            // 顯示尚未讀取的數量資訊
            context!.WriteLine("# 讀取: {0} 張，已下載: {1} 張，貼文率: {2}", posts?.Count(), skipCount, _twitterHelper.GetMediaPercentText());

            #endregion

            while (_twitterHelper.TimelineEnd is false && cancellationToken.IsCancellationRequested is false)
            {
                var workTime = DateTimeOffset.Now - downloadTime;
                // Here the limit is a TimeSpan; a zero limit makes the ratio infinite for any
                // elapsed time, so the bar is capped at 100 and the check below re-enqueues on the
                // first pass.
                var progress = Math.Min(workTime.TotalMilliseconds * 100 / parameter.WorkDurationLimit.TotalMilliseconds, 100);
                try
                {
                    progressBar.SetValue(progress);
                }
                catch
                {
                    exceptionQueue.Enqueue(new($"# 設定進度條錯誤，設定值為 {progress} %"));
                }

                // 把繪圖的偵錯拿掉，快速抓取媒體
                if (workTime > parameter.WorkDurationLimit)
                {
                    context!.WriteLine("# 讀取超過 {0} 分鐘", parameter.WorkDurationLimit.TotalMinutes);

                    // 增加執行時間
                    var increase = TimeSpan.FromMinutes(_options.Value.IncreaseWorkDuration);
                    // Unlike MediaAsync, the increase is added to the current limit: a 10-minute
                    // limit with a 5-minute increase becomes 15 minutes for the follow-up job.
                    parameter.WorkDurationLimit = parameter.WorkDurationLimit.Add(increase);

                    // 重起繪圖工作
                    BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.CommunityMediaAsync(null, parameter, cancellationToken));
                    break;
                }

                try
                {
                    // 嘗試抓取貼文路徑
                    (skipCount, posts) = await _twitterHelper.ScrollCommunityMediaAsync(parameter.TimelineEndByHistory, cancellationToken);
                    postList.AddRange(posts ?? []);
                    postVideoList.AddRange(await _twitterHelper.GetPostVideoAsync(parameter.CommunityId, cancellationToken));
                    postSkipCount += skipCount;
                }
                catch (Exception ex)
                {
                    exceptionQueue.Enqueue(ex);
                }

                // 顯示尚未讀取的數量資訊
                context!.WriteLine("# 讀取: {0} 張，已下載: {1} 張，累計 {2} 張，貼文率: {3}", posts?.Count(), skipCount, postList.Count, _twitterHelper.GetMediaPercentText());
            }

            // 進行下載檔案的工作
            if (postList.Count > 0)
            {
                // IsCommunity is set on both download jobs; the image job then inserts the "/!"
                // segment before the community ID, while the video job's directory ignores the
                // flag.
                BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadImageAsync(null, new()
                {
                    User = parameter.CommunityId,
                    Medias = parameter.Medias,
                    Posts = postList,
                    DownloadTime = downloadTime,
                    IsCommunity = true,
                }, cancellationToken));
            }

            if (postVideoList.Count > 0)
            {
                BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadVideoAsync(null, new()
                {
                    User = parameter.CommunityId,
                    Posts = postVideoList,
                    DownloadTime = downloadTime,
                    IsCommunity = true,
                }, cancellationToken));
            }

            // 紀錄讀取總和量
            var postTotal = imageList.Count + postList.Count;

            // 傳送記錄下來的通知
            var notify = true;
            // The same debug-mode notification rule as MediaAsync applies, sent through
            // SendReadCommunityAsync.
            if (_options.Value.DebugMode)
            {
                // 沒有新貼文就不再通知
                if (postSkipCount is 0) notify = false;
                // 有繪圖結果就不再通知被略過剩餘數量
                else if (postTotal > 0) notify = false;

                postTotal = postList.Count;
            }
            if (notify) await _twitterNotifyHelper.SendReadCommunityAsync(parameter.CommunityId!, postTotal, cancellationToken);

            // 輸出並結束本次的訪問
            if (exceptionQueue.Count > 0)
            {
                while (exceptionQueue.Count > 0)
                {
                    context!.WriteLine("# 錯誤: {0}", exceptionQueue.Dequeue().Message);
                }

                throw new("讀取媒體的過程中發生錯誤");
            }
        }
    }
    #endregion
}
