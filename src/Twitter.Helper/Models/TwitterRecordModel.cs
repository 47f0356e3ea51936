using Twitter.Helper.Enums;

namespace Twitter.Helper.Models;

/// <summary>
/// 讀取的紀錄。
/// </summary>
public class TwitterRecordModel
{
    /// <summary>
    /// 編號。
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 使用者或社群。
    /// </summary>
    public string User { get; set; } = "";

    /// <summary>
    /// 讀取的數量。
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// 紀錄的類型。
    /// </summary>
    public PostType Type { get; set; }

    /// <summary>
    /// 紀錄的時間。
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;
}
