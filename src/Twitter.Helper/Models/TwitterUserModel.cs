namespace Twitter.Helper.Models;

/// <summary>
/// 追蹤的來源。
/// </summary>
public class TwitterUserModel
{
    /// <summary>
    /// 編號。
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 類型："Media" 為帳戶、"Community" 為社群，已刪除為空值。
    /// </summary>
    public string? Type { get; set; }

    /// <summary>
    /// 帳戶。
    /// </summary>
    public string? User { get; set; }

    /// <summary>
    /// 名稱。
    /// </summary>
    public string? Credential { get; set; }

    /// <summary>
    /// 社群編號。
    /// </summary>
    public string? CommunityId { get; set; }

    /// <summary>
    /// 規則的編號。
    /// </summary>
    public int Fraction { get; set; }
}
