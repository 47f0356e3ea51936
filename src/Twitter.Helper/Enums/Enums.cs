using System.Text.Json.Serialization;

namespace Twitter.Helper.Enums;

/// <summary>
/// 媒體的類型，依優先順序排列。
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MediaType>))]
public enum MediaType
{
    /// <summary>
    /// 使用者的媒體。
    /// </summary>
    Media,

    /// <summary>
    /// 社群的媒體。
    /// </summary>
    Community,

    /// <summary>
    /// 影片的縮圖。
    /// </summary>
    VideoThumb,

    /// <summary>
    /// 影片。
    /// </summary>
    Video,
}

/// <summary>
/// 讀取紀錄的類型。
/// </summary>
public enum PostType
{
    /// <summary>
    /// 貼文。
    /// </summary>
    Post,

    /// <summary>
    /// 媒體。
    /// </summary>
    Media,
}

/// <summary>
/// 讀取的來源。
/// </summary>
public enum TwitterChannel
{
    /// <summary>
    /// 使用者。
    /// </summary>
    User,

    /// <summary>
    /// 社群。
    /// </summary>
    Community,
}
