using Twitter.Helper.Models;

namespace Twitter.Helper;

/// <summary>
/// Twitter 的工作階段商務邏輯物件，一個工作一個。
/// </summary>
public interface ITwitterHelper
{
    /// <summary>
    /// 時間軸是否已到結尾。
    /// </summary>
    bool TimelineEnd { get; }

    /// <summary>
    /// 貼文的讀取比例，0 到 1。
    /// </summary>
    double PostPercent { get; }

    /// <summary>
    /// 媒體的讀取比例，0 到 1。
    /// </summary>
    double MediaPercent { get; }

    /// <summary>
    /// 最後讀取的媒體頁面是否沒有圖片。
    /// </summary>
    bool MediaEmpty { get; }

    /// <summary>
    /// 登入。
    /// </summary>
    /// <param name="force">已登入時是否再次登入。</param>
    Task LoginAsync(bool force = false);

    /// <summary>
    /// 讀取使用者貼文的第一頁。
    /// </summary>
    /// <param name="user">使用者。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>總數、已下載的數量與新的圖片。</returns>
    Task<(int max, int skip, IEnumerable<TwitterPostModel>? posts)> GetPostAsync(string user, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取使用者貼文的下一頁。
    /// </summary>
    /// <param name="timelineEndByHistory">是否執行到歷史記錄結束。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>已下載的數量與新的圖片。</returns>
    Task<(int skip, IEnumerable<TwitterPostModel>? posts)> ScrollPostAsync(bool timelineEndByHistory, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取社群貼文的第一頁。
    /// </summary>
    /// <param name="communityId">社群編號。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>已下載的數量與新的圖片。</returns>
    Task<(int skip, IEnumerable<TwitterPostModel>? posts)> GetCommunityPostAsync(string communityId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取社群貼文的下一頁。
    /// </summary>
    /// <param name="timelineEndByHistory">是否執行到歷史記錄結束。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>已下載的數量與新的圖片。</returns>
    Task<(int skip, IEnumerable<TwitterPostModel>? posts)> ScrollCommunityPostAsync(bool timelineEndByHistory, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取使用者媒體的第一頁。
    /// </summary>
    /// <param name="user">使用者。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>已下載的數量與新的圖片。</returns>
    Task<(int skip, IEnumerable<TwitterPostModel>? posts)> GetMediaAsync(string user, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取使用者媒體的下一頁。
    /// </summary>
    /// <param name="timelineEndByHistory">是否執行到歷史記錄結束。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>已下載的數量與新的圖片。</returns>
    Task<(int skip, IEnumerable<TwitterPostModel>? posts)> ScrollMediaAsync(bool timelineEndByHistory, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取社群媒體的第一頁。
    /// </summary>
    /// <param name="communityId">社群編號。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>已下載的數量與新的圖片。</returns>
    Task<(int skip, IEnumerable<TwitterPostModel>? posts)> GetCommunityMediaAsync(string communityId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取社群媒體的下一頁。
    /// </summary>
    /// <param name="timelineEndByHistory">是否執行到歷史記錄結束。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>已下載的數量與新的圖片。</returns>
    Task<(int skip, IEnumerable<TwitterPostModel>? posts)> ScrollCommunityMediaAsync(bool timelineEndByHistory, CancellationToken cancellationToken = default);

    /// <summary>
    /// 取得最後讀取的頁面中新的影片。
    /// </summary>
    /// <param name="user">使用者或社群。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>新的影片。</returns>
    Task<IEnumerable<TwitterPostModel>> GetPostVideoAsync(string user, CancellationToken cancellationToken = default);

    /// <summary>
    /// 從貼文的頁面找出畫質最高的影片網址。
    /// </summary>
    /// <param name="url">貼文的網址。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>影片的絕對網址。</returns>
    Task<string> GetVideoAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取推薦貼文的第一頁。
    /// </summary>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>貼文。</returns>
    Task<IEnumerable<TwitterPostModel>?> GetRecommendPostAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 讀取推薦貼文的下一頁。
    /// </summary>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>貼文。</returns>
    Task<IEnumerable<TwitterPostModel>?> ScrollRecommendPostAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 下一次讀取媒體時從第一頁開始。
    /// </summary>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    Task BackToLastMediaAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 取得同一工作中載入且尚未刪除的待處理圖片。
    /// </summary>
    /// <returns>待處理的圖片。</returns>
    Task<List<TwitterPostModel>> GetImagesAsync();

    /// <summary>
    /// 取得每個分類的名稱與數量。
    /// </summary>
    /// <param name="classify">分類。</param>
    /// <returns>每個分類一段文字。</returns>
    IEnumerable<string> GetDrawSetting(Dictionary<string, IEnumerable<string>?> classify);

    /// <summary>
    /// 依優先順序排列分類。
    /// </summary>
    /// <param name="classify">分類。</param>
    /// <returns>排序後的分類。</returns>
    IEnumerable<KeyValuePair<string, IEnumerable<string>?>> GetQueueClassifys(Dictionary<string, IEnumerable<string>?> classify);

    /// <summary>
    /// 準備下載的目錄。
    /// </summary>
    /// <param name="directory">目錄。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    Task PrepareDownloadAsync(string directory, CancellationToken cancellationToken = default);
}
