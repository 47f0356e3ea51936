using Twitter.Helper.Enums;

namespace Twitter.Helper.Models;

/// <summary>
/// 媒體的篩選來源。
/// </summary>
public class TwitterMediaModel
{
    /// <summary>
    /// 媒體類型。
    /// </summary>
    public MediaType Type { get; set; }

    /// <summary>
    /// 帳戶。
    /// </summary>
    public string? Account { get; set; }

    /// <summary>
    /// 名稱。
    /// </summary>
    public string? Credential { get; set; }
}
