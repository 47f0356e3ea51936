using System.ComponentModel;
using Hangfire;
using Hangfire.Server;
using Twitter.Job.Parameters;

namespace Twitter.Job;

/// <summary>
/// 抓取貼文圖片後，把它繪製成漫畫的工作。
/// </summary>
public interface ITwitterMediaJob
{
    /// <summary>
    /// 抓取貼文圖片後，把它繪製成漫畫。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="parameter">參數。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("讀取媒體：{1}"), Queue("twitter"), AutomaticRetry(Attempts = 5, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task MediaAsync(PerformContext? context, TwitterMediaParameter parameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// 抓取貼文圖片後，把它繪製成漫畫。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="parameter">參數。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("讀取社群媒體：{1}"), Queue("twitter"), AutomaticRetry(Attempts = 5, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task CommunityMediaAsync(PerformContext? context, TwitterCommunityMediaParameter parameter, CancellationToken cancellationToken = default);
}
