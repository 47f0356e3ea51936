/*
 * Works on pending images and downloads for one source. Pending rows for a user are grouped by
 * media type. Each kept image is fetched and written into the source's directory and recorded as a
 * download, or its pending row is deleted. Download stats are added on top of the record summary.
 * The change tracker is pruned so only rows still relevant stay tracked.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Twitter.Helper.Enums;
using Twitter.Helper.Models;

namespace Twitter.Helper;

/// <summary>
/// Twitter 的媒體商務邏輯物件。
/// </summary>
/// <param name="client">連到 X 的用戶端。</param>
/// <param name="database">Twitter 的資料庫。</param>
/// <param name="twitterRecordHelper">Twitter 的記錄商務邏輯物件。</param>
internal class TwitterMediaHelper(HttpClient client, TwitterDbContext database, ITwitterRecordHelper twitterRecordHelper) : ITwitterMediaHelper
{
    /// <inheritdoc/>
    public async Task<Dictionary<string, IEnumerable<string>?>> GetMediaAsync(string user, CancellationToken cancellationToken = default)
    {
        // Filters on the "User" shadow column, the timeline name stored when the page was read.
        // The loaded rows become tracked.
        var posts = await database.Pendings.Where(x => EF.Property<string>(x, "User") == user).ToListAsync(cancellationToken);

        // 放開其他工作已刪除的，讓載入的圖片都在分類中
        Detach(x => posts.Contains(x) is false);

        // Has one entry per MediaType value, keyed by its name. Types without posts get an empty
        // list, not null. A post with two images of one type lists its id twice.
        return Enum.GetValues<MediaType>().ToDictionary(x => $"{x}", x => (IEnumerable<string>?)posts.Where(y => y.MediaType == x).Select(y => y.PostId).ToList());
    }

    /// <inheritdoc/>
    public Task ConvertAsync(TwitterPostModel post, string directory, IEnumerable<TwitterMediaModel>? filter, bool isCommunity, CancellationToken cancellationToken = default) =>
        ConvertAsync(post, directory, filter?.Select(x => x.Credential ?? x.Account).OfType<string>() ?? [], isCommunity, cancellationToken);

    /// <inheritdoc/>
    public async Task ConvertAsync(TwitterPostModel post, string directory, IEnumerable<string> filter, bool isCommunity, CancellationToken cancellationToken = default)
    {
        // 有篩選時，發布者須符合其中一個規則運算式
        if (filter.Any() && filter.Any(x => Regex.IsMatch(post.PostUser ?? "", x)) is false) return;

        var url = new Uri(client.BaseAddress!, post.MediaUrl);
        // Post 123, location 2, media "/m/a.jpg" gives "123_2.jpg" inside directory.
        var file = Path.Combine(directory, $"{post.PostId}_{post.MediaLocation}{Path.GetExtension(url.AbsolutePath)}");
        Directory.CreateDirectory(directory);
        // The whole file is held in memory and overwrites any file of the same name.
        await File.WriteAllBytesAsync(file, await client.GetByteArrayAsync(url, cancellationToken), cancellationToken);

        // User is the last segment of directory, which matches the "{SaveLocation}/{name}" path
        // built by the record helper, so GetUpdateAsync finds these rows by name.
        database.Downloads.Add(new() { User = Path.GetFileName(directory), PostId = post.PostId, MediaLocation = post.MediaLocation, File = file });
        await database.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public async Task DeleteByPostAsync(TwitterPostModel post, CancellationToken cancellationToken = default)
    {
        // 其他工作可能已刪除，直接刪除資料列，再放開同一工作中載入的
        await database.Pendings.Where(x => x.PostId == post.PostId && x.MediaLocation == post.MediaLocation).ExecuteDeleteAsync(cancellationToken);
        // ExecuteDeleteAsync bypasses the change tracker, so copies already loaded would otherwise
        // stay in Pendings.Local.
        Detach(x => x.PostId == post.PostId && x.MediaLocation == post.MediaLocation);
    }

    /// <inheritdoc/>
    public async Task<TwitterRecordUpdateModel> GetUpdateAsync(string user, CancellationToken cancellationToken = default)
    {
        // Record count and date are replaced below by download figures for the same name.
        var model = await twitterRecordHelper.GetUpdateAsync(user, cancellationToken);
        var name = model.UserName ?? model.CommunityId;
        // With three downloads, Count becomes 3 and LastDate their latest Created. With none,
        // LastDate is null.
        var downloads = await database.Downloads.Where(x => x.User == name).Select(x => x.Created).ToListAsync(cancellationToken);
        model.Count = downloads.Count;
        model.LastDate = downloads.Count > 0 ? downloads.Max() : null;
        return model;
    }

    /// <summary>
    /// 不再追蹤符合條件的待處理圖片。
    /// </summary>
    /// <param name="predicate">條件。</param>
    private void Detach(Func<TwitterPostModel, bool> predicate)
    {
        // The entries are copied first, because changing their state alters the tracker being
        // enumerated.
        foreach (var entry in database.ChangeTracker.Entries<TwitterPostModel>().Where(x => predicate(x.Entity)).ToList())
        {
            entry.State = EntityState.Detached;
        }
    }
}
