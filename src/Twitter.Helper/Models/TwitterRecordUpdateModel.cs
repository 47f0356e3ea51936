namespace Twitter.Helper.Models;

/// <summary>
/// 使用者的最後紀錄。
/// </summary>
public class TwitterRecordUpdateModel : TwitterRecordUpdateCommunityModel
{
    /// <summary>
    /// 使用者。
    /// </summary>
    public string? UserName { get; set; }
}

/// <summary>
/// 社群的最後紀錄。
/// </summary>
public class TwitterRecordUpdateCommunityModel
{
    /// <summary>
    /// 社群編號。
    /// </summary>
    public string? CommunityId { get; set; }

    /// <summary>
    /// 存放的目錄。
    /// </summary>
    public string? Directory { get; set; }

    /// <summary>
    /// 累計的數量。
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// 紀錄的筆數。
    /// </summary>
    public int Record { get; set; }

    /// <summary>
    /// 最後的紀錄時間。
    /// </summary>
    public DateTime? LastDate { get; set; }
}
