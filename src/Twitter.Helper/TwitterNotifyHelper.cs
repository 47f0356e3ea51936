/*
 * Posts text messages to a chat webhook whose address comes from options. Each public method
 * formats a user, community or post into a short text, and one shared sender wraps it in the form
 * the webhook expects.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Twitter.Helper.Models;
using Twitter.Helper.Options;

namespace Twitter.Helper;

/// <summary>
/// 透過 Synology Chat 的 Webhook 通知的商務邏輯物件。
/// </summary>
/// <param name="client">連到 Synology Chat 的用戶端。</param>
/// <param name="options">功能設定檔。</param>
internal class TwitterNotifyHelper(HttpClient client, IOptions<TwitterOption> options) : ITwitterNotifyHelper
{
    /// <inheritdoc/>
    public Task SendReadAsync(string user, int count, CancellationToken cancellationToken = default) =>
        SendTextAsync($"使用者: {user}\n連結: https://x.com/{user}\n讀取: {count} 張", cancellationToken);

    /// <inheritdoc/>
    public Task SendReadCommunityAsync(string communityId, int count, CancellationToken cancellationToken = default) =>
        SendTextAsync($"社群: {communityId}\n連結: https://x.com/i/communities/{communityId}\n讀取: {count} 張", cancellationToken);

    /// <inheritdoc/>
    public Task SendAsync(TwitterPostModel post, CancellationToken cancellationToken = default) =>
        SendTextAsync($"使用者: {post.PostUser}\n連結: {post.PostUrl}", cancellationToken);

    /// <summary>
    /// 把文字以 <c>payload</c> 欄位傳送到 Webhook。
    /// </summary>
    /// <param name="text">文字。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    private async Task SendTextAsync(string text, CancellationToken cancellationToken)
    {
        // The text is JSON-encoded, e.g. {"text":"使用者: a"}, then sent URL-encoded in a form field
        // named payload.
        var content = new FormUrlEncodedContent([new("payload", JsonSerializer.Serialize(new { text }))]);
        // This client is registered without a base address, so the webhook setting must be an
        // absolute URL.
        using var response = await client.PostAsync(options.Value.SynologyChatWebhook, content, cancellationToken);
        // A non-success reply throws, so callers see failed notifications.
        response.EnsureSuccessStatusCode();
    }
}
