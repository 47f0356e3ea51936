using System.ComponentModel;
using Hangfire;
using Hangfire.Server;
using Twitter.Job.Parameters;

namespace Twitter.Job;

/// <summary>
/// 抓取貼文圖片後，把它繪製成漫畫的工作。
/// </summary>
public interface ITwitterDownloadJob
{
    /// <summary>
    /// 下載已讀取的貼文圖片。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="parameter">參數。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("下載圖片：{1}"), Queue("twitter_download"), AutomaticRetry(Attempts = 10, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task DownloadImageAsync(PerformContext? context, TwitterDownloadParameter parameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// 下載已讀取的貼文影片。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="parameter">參數。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("下載影片：{1}"), Queue("twitter_video_download"), AutomaticRetry(Attempts = 10, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task DownloadVideoAsync(PerformContext? context, TwitterDownloadParameter parameter, CancellationToken cancellationToken = default);
}
