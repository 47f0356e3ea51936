/*
 * Formats the helper's PostPercent fraction as a percent string with at most two decimals.
 */
using Twitter.Helper;

namespace Twitter.Job.Extensions;

/// <summary>
/// Twitter 工作階段商務邏輯物件的擴充。
/// </summary>
public static class TwitterHelperExtension
{
    /// <summary>
    /// 取得目前貼文的進度文字。
    /// </summary>
    /// <param name="twitterHelper">Twitter 的工作階段商務邏輯物件。</param>
    /// <returns>進度文字。</returns>
    public static string GetPostPercentText(this ITwitterHelper twitterHelper)
    {
        var round = twitterHelper.PostPercent * 10000;
        // Rounding is done on the value scaled by 10000 so two decimals survive the later divide
        // by 100; e.g. 0.123456 becomes 1234.56, rounds to 1235, then 12.35, printed as 12.35%.
        round = Math.Round(round, 0, MidpointRounding.AwayFromZero);

        // 10000.00
        //    1.00
        round /= 100;

        return $"{round}%";
    }
}
