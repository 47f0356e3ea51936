using Twitter.Helper.Models;

namespace Twitter.Helper;

/// <summary>
/// Twitter 的記錄商務邏輯物件。
/// </summary>
public interface ITwitterRecordHelper
{
    /// <summary>
    /// 新增讀取的紀錄。
    /// </summary>
    /// <param name="model">紀錄。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    Task InsertAsync(TwitterRecordModel model, CancellationToken cancellationToken = default);

    /// <summary>
    /// 取得讀取的最後紀錄。
    /// </summary>
    /// <param name="user">使用者或社群，"0" 為最久沒讀取的來源。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>最後紀錄。</returns>
    Task<TwitterRecordUpdateModel> GetUpdateAsync(string user, CancellationToken cancellationToken = default);

    /// <summary>
    /// 取得昨天讀取的使用者。
    /// </summary>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>使用者。</returns>
    Task<IEnumerable<string>> GetYesterDayAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 取得昨天讀取的社群。
    /// </summary>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>社群。</returns>
    Task<IEnumerable<string>> GetYesterDayCommunityAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 取得昨天下載媒體的使用者。
    /// </summary>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>使用者。</returns>
    Task<IEnumerable<string>> GetYesterDayMediaAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 取得昨天下載媒體的社群。
    /// </summary>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>社群。</returns>
    Task<IEnumerable<string>> GetYesterDayCommunityMediaAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 取得追蹤的來源，依類型與規則的編號排序。
    /// </summary>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>來源。</returns>
    Task<List<TwitterUserModel>> GetUserUrlAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 更新來源的規則編號。
    /// </summary>
    /// <param name="type">類型。</param>
    /// <param name="user">帳戶。</param>
    /// <param name="fraction">規則的編號。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    Task UpdateFractionAsync(string type, string user, int fraction, CancellationToken cancellationToken = default);
}
