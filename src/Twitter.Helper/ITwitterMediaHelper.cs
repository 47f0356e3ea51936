using Twitter.Helper.Models;

namespace Twitter.Helper;

/// <summary>
/// Twitter 的媒體商務邏輯物件。
/// </summary>
public interface ITwitterMediaHelper
{
    /// <summary>
    /// 取得待處理的媒體，依媒體類型分類。
    /// </summary>
    /// <param name="user">使用者或社群。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>媒體類型的名稱對應貼文編號。</returns>
    Task<Dictionary<string, IEnumerable<string>?>> GetMediaAsync(string user, CancellationToken cancellationToken = default);

    /// <summary>
    /// 下載媒體並存檔。
    /// </summary>
    /// <param name="post">媒體。</param>
    /// <param name="directory">存放的目錄。</param>
    /// <param name="filter">發布者的篩選，空的保留全部。</param>
    /// <param name="isCommunity">是否為社群。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    Task ConvertAsync(TwitterPostModel post, string directory, IEnumerable<TwitterMediaModel>? filter, bool isCommunity, CancellationToken cancellationToken = default);

    /// <summary>
    /// 下載媒體並存檔。
    /// </summary>
    /// <param name="post">媒體。</param>
    /// <param name="directory">存放的目錄。</param>
    /// <param name="filter">發布者須符合的規則運算式，空的保留全部。</param>
    /// <param name="isCommunity">是否為社群。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    Task ConvertAsync(TwitterPostModel post, string directory, IEnumerable<string> filter, bool isCommunity, CancellationToken cancellationToken = default);

    /// <summary>
    /// 刪除貼文的待處理媒體。
    /// </summary>
    /// <param name="post">媒體。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    Task DeleteByPostAsync(TwitterPostModel post, CancellationToken cancellationToken = default);

    /// <summary>
    /// 取得下載的最後紀錄。
    /// </summary>
    /// <param name="user">使用者或社群，"0" 為最久沒讀取的來源。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>最後紀錄。</returns>
    Task<TwitterRecordUpdateModel> GetUpdateAsync(string user, CancellationToken cancellationToken = default);
}
