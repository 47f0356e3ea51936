using System.ComponentModel;
using Hangfire;
using Hangfire.Server;
using Twitter.Job.Parameters;

namespace Twitter.Job;

/// <summary>
/// 抓取貼文圖片後，把它繪製成漫畫的工作。
/// </summary>
public interface ITwitterPostJob
{
    /// <summary>
    /// 抓取貼文圖片。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="parameter">參數。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("讀取貼文：{1}"), Queue("twitter"), AutomaticRetry(Attempts = 5, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task PostAsync(PerformContext? context, TwitterPostParameter parameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// 抓取貼文圖片。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="parameter">參數。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("讀取社群貼文：{1}"), Queue("twitter"), AutomaticRetry(Attempts = 5, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task CommunityPostAsync(PerformContext? context, TwitterCommunityPostParameter parameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// 抓取推薦貼文。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("推薦貼文"), Queue("twitter"), AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task RecommendPostAsync(PerformContext? context, CancellationToken cancellationToken = default);
}
