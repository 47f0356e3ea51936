namespace Twitter.Helper.Options;

/// <summary>
/// Twitter 的功能設定檔，對應設定的 <c>Twitter</c> 區段。
/// </summary>
public class TwitterOption
{
    /// <summary>
    /// 登入的使用者名稱。
    /// </summary>
    public string? LoginName { get; set; }

    /// <summary>
    /// 存放的根目錄。
    /// </summary>
    public string? SaveLocation { get; set; }

    /// <summary>
    /// 保存的天數，0 為不限制。
    /// </summary>
    public int SavedDay { get; set; }

    /// <summary>
    /// 是否強制繪圖（包含影片的縮圖）。
    /// </summary>
    public bool ForcedDrawing { get; set; }

    /// <summary>
    /// Synology Chat 的 Webhook 網址。
    /// </summary>
    public string? SynologyChatWebhook { get; set; }

    /// <summary>
    /// 每次增加的執行時間（分鐘）。
    /// </summary>
    public int IncreaseWorkDuration { get; set; }

    /// <summary>
    /// 除錯模式。
    /// </summary>
    public bool DebugMode { get; set; }

    /// <summary>
    /// 使用者的下載資料夾。
    /// </summary>
    public string DownloadFolder { get; set; } = "";

    /// <summary>
    /// 社群的下載資料夾。
    /// </summary>
    public string DownloadCommunityFolder { get; set; } = "";

    /// <summary>
    /// X 的網址。
    /// </summary>
    public string BaseAddress { get; set; } = "https://x.com/";
}
