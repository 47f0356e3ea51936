/*
 * Reads a paged timeline as JSON from the X client and keeps its position between calls. A Get
 * method sets the path and reads the first page; the matching Scroll method reads the next page
 * with the stored cursor and name, so a Get must come first. Each user or community page is
 * checked against the downloads table. New images are saved as pending rows under the timeline's
 * name and returned, while new videos are kept for GetPostVideoAsync. Progress and end flags are
 * refreshed on every page.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Twitter.Helper.Enums;
using Twitter.Helper.Models;
using Twitter.Helper.Options;

namespace Twitter.Helper;

/// <summary>
/// 透過 X 的網址讀取時間軸的工作階段。
/// </summary>
/// <param name="client">連到 X 的用戶端。</param>
/// <param name="options">功能設定檔。</param>
/// <param name="database">Twitter 的資料庫。</param>
internal class TwitterHelper(HttpClient client, IOptions<TwitterOption> options, TwitterDbContext database) : ITwitterHelper
{
    /// <summary>
    /// 時間軸的一頁。
    /// </summary>
    /// <param name="Total">X 回報的總數。</param>
    /// <param name="Cursor">下一頁的游標，最後一頁為空值。</param>
    /// <param name="Posts">這一頁的媒體。</param>
    private record TimelinePage(int Total, string? Cursor, List<TwitterPostModel> Posts);

    /// <summary>
    /// 目前時間軸的路徑。
    /// </summary>
    private string _path = "";

    /// <summary>
    /// 目前時間軸的使用者或社群，推薦貼文為空值。
    /// </summary>
    private string? _name;

    /// <summary>
    /// 下一頁的游標。
    /// </summary>
    private string? _cursor;

    /// <summary>
    /// 已讀取的數量與總數。
    /// </summary>
    private int _read, _total;

    /// <summary>
    /// 最後讀取的頁面中新的影片。
    /// </summary>
    private List<TwitterPostModel> _videos = [];

    /// <summary>
    /// 是否已登入。
    /// </summary>
    private bool _login;

    /// <inheritdoc/>
    public bool TimelineEnd { get; private set; }

    /// <inheritdoc/>
    public double PostPercent => _total > 0 ? (double)_read / _total : 0;

    /// <inheritdoc/>
    public double MediaPercent => PostPercent;

    /// <inheritdoc/>
    public bool MediaEmpty { get; private set; }

    /// <inheritdoc/>
    public async Task LoginAsync(bool force = false)
    {
        // Login state lives on this instance, so each scope logs in once unless force is set.
        if (_login && force is false) return;

        // A missing login name is sent as an empty string.
        using var response = await client.PostAsync("login", new FormUrlEncodedContent([new("name", options.Value.LoginName ?? "")]));
        // Throws before _login is set, so a failed login is retried on the next call.
        response.EnsureSuccessStatusCode();
        _login = true;
    }

    /// <inheritdoc/>
    public async Task<(int max, int skip, IEnumerable<TwitterPostModel>? posts)> GetPostAsync(string user, CancellationToken cancellationToken = default)
    {
        // _total has just been set by the page read inside ReadAsync, so max is the total X
        // reported for this user's posts.
        var (skip, posts) = await ReadAsync(user, $"{user}/posts", true, cancellationToken);
        return (_total, skip, posts);
    }

    /// <inheritdoc/>
    public Task<(int skip, IEnumerable<TwitterPostModel>? posts)> ScrollPostAsync(bool timelineEndByHistory, CancellationToken cancellationToken = default) =>
        ReadAsync(_name, null, timelineEndByHistory, cancellationToken);

    /// <inheritdoc/>
    public Task<(int skip, IEnumerable<TwitterPostModel>? posts)> GetCommunityPostAsync(string communityId, CancellationToken cancellationToken = default) =>
        ReadAsync(communityId, $"i/communities/{communityId}/posts", true, cancellationToken);

    /// <inheritdoc/>
    public Task<(int skip, IEnumerable<TwitterPostModel>? posts)> ScrollCommunityPostAsync(bool timelineEndByHistory, CancellationToken cancellationToken = default) =>
        ReadAsync(_name, null, timelineEndByHistory, cancellationToken);

    /// <inheritdoc/>
    public Task<(int skip, IEnumerable<TwitterPostModel>? posts)> GetMediaAsync(string user, CancellationToken cancellationToken = default) =>
        ReadAsync(user, $"{user}/media", true, cancellationToken);

    /// <inheritdoc/>
    public Task<(int skip, IEnumerable<TwitterPostModel>? posts)> ScrollMediaAsync(bool timelineEndByHistory, CancellationToken cancellationToken = default) =>
        ReadAsync(_name, null, timelineEndByHistory, cancellationToken);

    /// <inheritdoc/>
    public Task<(int skip, IEnumerable<TwitterPostModel>? posts)> GetCommunityMediaAsync(string communityId, CancellationToken cancellationToken = default) =>
        ReadAsync(communityId, $"i/communities/{communityId}/media", true, cancellationToken);

    /// <inheritdoc/>
    public Task<(int skip, IEnumerable<TwitterPostModel>? posts)> ScrollCommunityMediaAsync(bool timelineEndByHistory, CancellationToken cancellationToken = default) =>
        ReadAsync(_name, null, timelineEndByHistory, cancellationToken);

    /// <inheritdoc/>
    public Task<IEnumerable<TwitterPostModel>> GetPostVideoAsync(string user, CancellationToken cancellationToken = default) =>
        Task.FromResult<IEnumerable<TwitterPostModel>>(user == _name ? _videos : []);

    /// <inheritdoc/>
    public async Task<string> GetVideoAsync(string url, CancellationToken cancellationToken = default)
    {
        // The given url may be relative; it resolves against the client's base address.
        var address = new Uri(client.BaseAddress!, url);
        // Sources are ranked by area: "1280x720" scores 921600 and beats "852x480" at 408960. A
        // src without a WxH pattern scores 0. When there are no sources, MaxBy yields null and the
        // method throws.
        var document = new HtmlParser().ParseDocument(await client.GetStringAsync(address, cancellationToken));

        // 依網址中的解析度 (寬x高) 找出畫質最高的來源
        var source = document.QuerySelectorAll("video > source")
            .Select(x => x.GetAttribute("src"))
            .OfType<string>()
            .MaxBy(x => Regex.Match(x, @"(\d+)x(\d+)") is { Success: true } match ? long.Parse(match.Groups[1].Value) * long.Parse(match.Groups[2].Value) : 0)
            ?? throw new($"找不到影片來源：{address}");
        // The chosen src may itself be relative, so it is resolved against the page address.
        return new Uri(address, source).AbsoluteUri;
    }

    /// <inheritdoc/>
    public Task<IEnumerable<TwitterPostModel>?> GetRecommendPostAsync(CancellationToken cancellationToken = default) =>
        ReadPageAsync("home", cancellationToken);

    /// <inheritdoc/>
    public Task<IEnumerable<TwitterPostModel>?> ScrollRecommendPostAsync(CancellationToken cancellationToken = default) =>
        ReadPageAsync(null, cancellationToken);

    /// <inheritdoc/>
    public Task BackToLastMediaAsync(CancellationToken cancellationToken = default)
    {
        // With no cursor, the next Scroll reads the first page of the current path again. _read
        // and _total are left as they are.
        _cursor = null;
        TimelineEnd = false;
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task<List<TwitterPostModel>> GetImagesAsync() => Task.FromResult(database.Pendings.Local.ToList());

    /// <inheritdoc/>
    public IEnumerable<string> GetDrawSetting(Dictionary<string, IEnumerable<string>?> classify) =>
        GetQueueClassifys(classify).Select(x => $"{x.Key}: {x.Value?.Count() ?? 0} 張");

    /// <inheritdoc/>
    public IEnumerable<KeyValuePair<string, IEnumerable<string>?>> GetQueueClassifys(Dictionary<string, IEnumerable<string>?> classify) =>
        classify.OrderBy(x => Enum.Parse<MediaType>(x.Key));

    /// <inheritdoc/>
    public Task PrepareDownloadAsync(string directory, CancellationToken cancellationToken = default) =>
        Task.FromResult(Directory.CreateDirectory(directory));

    /// <summary>
    /// 讀取時間軸的一頁，路徑為空值時讀取下一頁。
    /// </summary>
    /// <param name="path">時間軸的路徑。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>這一頁的媒體。</returns>
    private async Task<IEnumerable<TwitterPostModel>?> ReadPageAsync(string? path, CancellationToken cancellationToken)
    {
        // A new path restarts the timeline; a null path keeps the path, cursor and count so the
        // next page follows.
        if (path is not null) (_path, _cursor, _read) = (path, null, 0);

        // A null JSON body throws, so callers always receive a page.
        var page = await client.GetFromJsonAsync<TimelinePage>(_cursor is null ? _path : $"{_path}?cursor={_cursor}", cancellationToken)
            ?? throw new($"讀取失敗：{_path}");
        (_cursor, _total, _read) = (page.Cursor, page.Total, _read + page.Posts.Count);
        // Only a page without a cursor ends the timeline here; ReadAsync can set the flag after
        // this. With a total of 50 and pages of 20, PostPercent goes 0.4, 0.8, 1.0.
        TimelineEnd = page.Cursor is null;
        return page.Posts;
    }

    /// <summary>
    /// 讀取使用者或社群時間軸的一頁，略過已下載的媒體，新的圖片存成待處理。
    /// </summary>
    /// <param name="name">使用者或社群。</param>
    /// <param name="path">時間軸的路徑，空值時讀取下一頁。</param>
    /// <param name="timelineEndByHistory">是否執行到歷史記錄結束，否則讀到已下載的媒體時結束。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>已下載的數量與新的圖片。</returns>
    private async Task<(int skip, IEnumerable<TwitterPostModel>? posts)> ReadAsync(string? name, string? path, bool timelineEndByHistory, CancellationToken cancellationToken)
    {
        // The page is read before _name changes, so a failed read leaves the previous name for
        // Scroll calls.
        var posts = (await ReadPageAsync(path, cancellationToken))!.ToList();
        _name = name;

        // 略過已下載的媒體
        var ids = posts.Select(x => x.PostId).ToList();
        // Only downloads for post ids on this page are loaded, as (PostId, MediaLocation) pairs.
        var downloaded = await database.Downloads.Where(x => ids.Contains(x.PostId)).Select(x => new { x.PostId, x.MediaLocation }).ToListAsync(cancellationToken);
        // Anonymous objects compare by both values, so a post with media 1 downloaded and media 2
        // not keeps media 2 as new.
        var news = posts.Where(x => downloaded.Contains(new { x.PostId, x.MediaLocation }) is false).ToList();
        var skip = posts.Count - news.Count;
        // When timelineEndByHistory is false, any already downloaded media on the page ends the
        // timeline. For example, 3 of 20 skipped gives skip 3 and TimelineEnd true.
        TimelineEnd |= timelineEndByHistory is false && skip > 0;

        // 影片另外下載，圖片存成待處理
        _videos = news.Where(x => x.MediaType is MediaType.Video).ToList();
        // Videos are held back for GetPostVideoAsync; only images go on to the pending table.
        var images = news.Except(_videos).ToList();
        // True when the page has no new images, even if it had new videos.
        MediaEmpty = images.Count == 0;

        // Loading existing pending rows also tracks them, so they appear in Pendings.Local, which
        // GetImagesAsync returns.
        var pendings = await database.Pendings.Where(x => ids.Contains(x.PostId)).ToListAsync(cancellationToken);
        // Adding a row whose (PostId, MediaLocation) key is already pending would clash with the
        // composite key, so those rows are left out.
        foreach (var image in images.Where(x => pendings.Any(y => y.PostId == x.PostId && y.MediaLocation == x.MediaLocation) is false))
        {
            database.Pendings.Add(image).Property("User").CurrentValue = name;
        }
        // One save per page commits all new pending rows together.
        await database.SaveChangesAsync(cancellationToken);

        // Images that were already pending are still returned, so skip plus the returned count
        // need not equal the page size.
        return (skip, images);
    }
}
