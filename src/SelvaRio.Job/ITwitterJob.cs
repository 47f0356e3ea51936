using System.ComponentModel;
using Hangfire;
using Hangfire.Server;
using Twitter.Job.Parameters;

namespace Twitter.Job;

/// <summary>
/// 抓取貼文圖片後，把它繪製成漫畫的工作。
/// </summary>
public interface ITwitterJob
{
    /// <summary>
    /// 讀取貼文的更新紀錄。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="parameter">參數。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("更新：{1}"), Queue("twitter"), AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task UpdateAsync(PerformContext? context, TwitterUpdateParameter parameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取社群貼文的更新紀錄。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="parameter">參數。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("更新社群：{1}"), Queue("twitter"), AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task UpdateCommunityAsync(PerformContext? context, TwitterUpdateCommunityParameter parameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取貼文的重讀紀錄。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="parameter">參數。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("重讀：{1}"), Queue("twitter"), AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task RedoAsync(PerformContext? context, TwitterRedoParameter parameter, CancellationToken cancellationToken = default);

    /// <summary>
    /// 貼文資料表的總結記錄排程。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("每日總結"), Queue("twitter"), AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task SummaryAsync(PerformContext? context, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取貼文的更新紀錄，改用網址和型態作為判斷依據。
    /// </summary>
    /// <param name="context">執行的前後關聯。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    [DisplayName("更新 TwitterPost 資料表"), Queue("database"), AutomaticRetry(Attempts = 0, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    Task UpdateUserUrlAsync(PerformContext? context, CancellationToken cancellationToken = default);
}
