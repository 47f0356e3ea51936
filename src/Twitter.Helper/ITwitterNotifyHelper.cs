using Twitter.Helper.Models;

namespace Twitter.Helper;

/// <summary>
/// Synology Chat 的通知商務邏輯物件。
/// </summary>
public interface ITwitterNotifyHelper
{
    /// <summary>
    /// 通知使用者的讀取數量。
    /// </summary>
    /// <param name="user">使用者。</param>
    /// <param name="count">讀取的數量。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    Task SendReadAsync(string user, int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// 通知社群的讀取數量。
    /// </summary>
    /// <param name="communityId">社群編號。</param>
    /// <param name="count">讀取的數量。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    Task SendReadCommunityAsync(string communityId, int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// 通知一則貼文。
    /// </summary>
    /// <param name="post">貼文。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    Task SendAsync(TwitterPostModel post, CancellationToken cancellationToken = default);
}
