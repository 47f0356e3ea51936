using Twitter.Helper.Enums;

namespace Twitter.Helper.Models;

/// <summary>
/// 貼文中的一個媒體。
/// </summary>
public record TwitterPostModel
{
    /// <summary>
    /// 貼文編號。
    /// </summary>
    public string PostId { get; set; } = "";

    /// <summary>
    /// 發布者。
    /// </summary>
    public string? PostUser { get; set; }

    /// <summary>
    /// 貼文網址。
    /// </summary>
    public string? PostUrl { get; set; }

    /// <summary>
    /// 發布時間。
    /// </summary>
    public DateTimeOffset PostTimestamp { get; set; }

    /// <summary>
    /// 媒體類型。
    /// </summary>
    public MediaType MediaType { get; set; }

    /// <summary>
    /// 媒體在貼文中的位置。
    /// </summary>
    public int MediaLocation { get; set; }

    /// <summary>
    /// 媒體網址。
    /// </summary>
    public string? MediaUrl { get; set; }

    /// <summary>
    /// 評價。
    /// </summary>
    public int PostRating { get; set; }

    /// <summary>
    /// 貼文長度。
    /// </summary>
    public int PostLength { get; set; }

    /// <summary>
    /// 媒體寬度。
    /// </summary>
    public int MediaWidth { get; set; }

    /// <summary>
    /// 媒體高度。
    /// </summary>
    public int MediaHeight { get; set; }
}
