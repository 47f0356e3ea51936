namespace Twitter.Helper.Models;

/// <summary>
/// 已下載的檔案。
/// </summary>
public class TwitterDownloadModel
{
    /// <summary>
    /// 編號。
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 存放目錄的名稱（使用者或社群）。
    /// </summary>
    public string User { get; set; } = "";

    /// <summary>
    /// 貼文編號。
    /// </summary>
    public string PostId { get; set; } = "";

    /// <summary>
    /// 媒體在貼文中的位置。
    /// </summary>
    public int MediaLocation { get; set; }

    /// <summary>
    /// 存放的檔案。
    /// </summary>
    public string File { get; set; } = "";

    /// <summary>
    /// 下載的時間。
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;
}
