/*
 * Hangfire worker that saves posts collected by the media and post jobs. Images go through a
 * per-post loop that skips expired posts and, unless drawing is forced, video thumbnails. Each
 * remaining post is converted into the save directory by the media helper and then passed to
 * DeleteByPostAsync. Conversion failures are gathered and reported as one failed job at the end.
 * Videos first have their playable address resolved by the session helper and are converted the
 * same way, but any failure ends the job at once.
 */
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using Microsoft.Extensions.Options;
using Twitter.Helper;
using Twitter.Helper.Options;
using Twitter.Job.Parameters;

namespace Twitter.Job.Jobs;

/// <summary>
/// 抓取貼文圖片後，把它下載下來的工作。
/// </summary>
internal class TwitterDownloadJob : ITwitterDownloadJob
{
    #region 建構式

    /// <summary>
    /// 連結功能設定檔物件。
    /// </summary>
    private readonly IOptions<TwitterOption> _options;

    /// <summary>
    /// 介接的 Twitter 的媒體商務邏輯物件。
    /// </summary>
    private readonly ITwitterMediaHelper _twitterMediaHelper;

    /// <summary>
    /// Twitter 的工作階段商務邏輯物件。
    /// </summary>
    private readonly ITwitterHelper _twitterHelper;

    /// <summary>
    /// 初始化媒體工作物件。
    /// </summary>
    /// <param name="options">功能設定檔。</param>
    /// <param name="twitterHelper">介接的 Twitter 的工作階段商務邏輯物件。</param>
    /// <param name="twitterMediaHelper">介接的 Twitter 的媒體商務邏輯物件。</param>
    public TwitterDownloadJob(IOptions<TwitterOption> options, ITwitterHelper twitterHelper, ITwitterMediaHelper twitterMediaHelper)
    {
        _options = options;
        _twitterHelper = twitterHelper;
        _twitterMediaHelper = twitterMediaHelper;
    }

    /// <inheritdoc/>
    public async Task DownloadImageAsync(PerformContext? context, TwitterDownloadParameter parameter, CancellationToken cancellationToken = default)
    {
        // The context is non-null at run time because Hangfire supplies the PerformContext for the
        // null passed at enqueue.
        var progressBar = context!.WriteProgressBar();
        var exceptionQueue = new Queue<Exception>();

        // 顯示登入資訊
        context!.WriteLine("# 使用者: {0}", _options.Value.LoginName);
        context!.WriteLine("# 連結: https://x.com/i/communities/{0}", parameter.IsCommunity ? parameter.User! : $"{parameter.User!}/media");

        // 進度條走兩輪
        progressBar.SetValue(1);
        context!.WriteLine("# 總數: {0}", parameter.Posts?.Count());

        // 指定存放的目錄填入作者編號和名稱
        // 假如有指定編號，將群組視為作者處理
        var directory = $"{_options.Value.SaveLocation}{(parameter.IsCommunity ? "/!" : "")}/{parameter.User!}";

        // 對列表中的圖片網址與註解下載和存檔
        if (parameter.Posts?.Any() is true)
        {
            // total starts at the full post count and only skipped thumbnails lower it, so the bar
            // shows success * 100 / total; e.g. 4 posts with one thumbnail skipped gives total 3,
            // and two successes set the bar to 66.67.
            double total = parameter.Posts.Count();
            var success = 0d;
            // Files go under SaveLocation/User, with a "/!" segment before the user for
            // communities, so a save location "/data" and user "abc" give "/data/!/abc".
            foreach (var post in parameter.Posts)
            {
                // 檢查過期讓繪圖筆陣列減少數量
                if (_options.Value.SavedDay is not 0 && _options.Value.SavedDay < (DateTimeOffset.Now - post.PostTimestamp).TotalDays)
                {
                    // A SavedDay of 0 turns the age check off; otherwise posts older than SavedDay
                    // days are skipped without being converted or deleted and without lowering
                    // total.
                    continue;
                }

                // 檢查是否強制繪圖，避免未實現的動畫影響結果
                if (_options.Value.ForcedDrawing is false && post.MediaType is Helper.Enums.MediaType.VideoThumb)
                {
                    total--;
                    continue;
                }

                context!.WriteLine("# 瀏覽: {0} x {1} = {2} + {3}", post.MediaType, post.PostUser, post.PostId, post.MediaLocation);
                context!.WriteLine("# 來源: {0}", post.MediaUrl);
                context!.WriteLine("# 內容: {0}", post.PostUrl);
                context!.WriteLine();

                try
                {
                    // 把撿查與轉換獨立分工，避免佔用資源繪圖
                    var filter = parameter.Medias?.Where(x => x.Credential is not null || x.Account is not null);
                    // Only media entries with a Credential or an Account form the filter; a null
                    // Medias gives a null filter.
                    await _twitterMediaHelper.ConvertAsync(post, directory, filter, parameter.IsCommunity, cancellationToken);
                    success++;

                    // 計算完整圖片的評價
                    progressBar.SetValue(success * 100 / total);
                }
                catch (Exception ex)
                {
                    // A failed conversion is stored and the loop moves on; DeleteByPostAsync still
                    // runs for that post.
                    exceptionQueue.Enqueue(ex);
                }

                // 單一媒體只用單一份檔案、記錄裡的資料刪除過期類別
                await _twitterMediaHelper.DeleteByPostAsync(post, cancellationToken);
            }
        }

        progressBar.SetValue(100);

        // 輸出並結束本次的訪問
        if (exceptionQueue.Count > 0)
        {
            while (exceptionQueue.Count > 0)
            {
                context!.WriteLine("# 錯誤: {0}", exceptionQueue.Dequeue().Message);
            }

            // Throwing only after every post is handled marks the job failed, so the 10-attempt
            // AutomaticRetry declared on ITwitterDownloadJob applies.
            throw new("下載圖片的過程中發生錯誤");
        }
    }

    /// <inheritdoc/>
    public async Task DownloadVideoAsync(PerformContext? context, TwitterDownloadParameter parameter, CancellationToken cancellationToken = default)
    {
        // 進度條走兩輪
        context!.WriteLine("# 總數: {0}", parameter.Posts?.Count());

        // 指定存放的目錄填入作者編號和名稱
        // 假如有指定編號，將群組視為作者處理
        var directory = $"{_options.Value.SaveLocation}/{parameter.User!}";

        // 對列表中的圖片網址與註解下載和存檔
        if (parameter.Posts?.Any() is true)
        {
            // Each video's address is looked up from MediaUrl, then PostUrl, then an empty string,
            // and converted from a copy of the post holding that address with a one-entry filter
            // of "."; with no try block the first failure ends the job and later posts stay
            // unprocessed. This directory never gets the community segment.
            foreach (var post in parameter.Posts)
            {
                // 檢查過期讓繪圖筆陣列減少數量
                if (_options.Value.SavedDay is not 0 && _options.Value.SavedDay < (DateTimeOffset.Now - post.PostTimestamp).TotalDays)
                {
                    continue;
                }

                // 直接個別取出影片
                context!.WriteLine("# 瀏覽: {0} x {1} = {2} + {3}", post.MediaType, post.PostUser, post.PostId, post.MediaLocation);
                context!.WriteLine("# 來源: {0}", post.MediaUrl);
                context!.WriteLine("# 內容: {0}", post.PostUrl);
                context!.WriteLine();

                // 從影片模組的 DOM 中找出播放最高畫質的
                var mediaUrl = await _twitterHelper.GetVideoAsync(post.MediaUrl ?? post.PostUrl ?? "", cancellationToken);

                // 檔案連結有效直接抓字串
                await _twitterMediaHelper.ConvertAsync(post with { MediaUrl = mediaUrl }, directory, ["."], parameter.IsCommunity, cancellationToken);

                // 單一媒體只用單一份檔案、記錄裡的資料刪除過期類別
                await _twitterMediaHelper.DeleteByPostAsync(post, cancellationToken);
            }
        }
    }
    #endregion
}
