namespace Twitter.Helper.Extensions;

/// <summary>
/// Twitter 工作階段商務邏輯物件的擴充。
/// </summary>
public static class TwitterHelperExtension
{
    /// <summary>
    /// 取得目前媒體的進度文字，取到小數第二位。
    /// </summary>
    /// <param name="twitterHelper">Twitter 的工作階段商務邏輯物件。</param>
    /// <returns>進度文字。</returns>
    public static string GetMediaPercentText(this ITwitterHelper twitterHelper) =>
        $"{Math.Round(twitterHelper.MediaPercent * 10000, 0, MidpointRounding.AwayFromZero) / 100}%";
}
