/*
 * Reads and writes read records and tracked sources. It resolves which account or community to
 * update next, summarizes its past reads, and splits yesterday's read and downloaded names into
 * accounts and communities. The day boundaries are fixed when the instance is built. Sources are
 * matched to records by comparing the record's User column with either the source's user name or
 * its community id.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Twitter.Helper.Models;
using Twitter.Helper.Options;

namespace Twitter.Helper;

/// <summary>
/// Twitter 的記錄商務邏輯物件。
/// </summary>
/// <param name="options">功能設定檔。</param>
/// <param name="database">Twitter 的資料庫。</param>
internal class TwitterRecordHelper(IOptions<TwitterOption> options, TwitterDbContext database) : ITwitterRecordHelper
{
    /// <summary>
    /// 今天與昨天的開始時間。
    /// </summary>
    private readonly DateTime _today = DateTime.Today, _yesterday = DateTime.Today.AddDays(-1);

    /// <summary>
    /// 昨天讀取的名稱。
    /// </summary>
    private IQueryable<string> YesterDayRecords => database.Records.Where(x => x.Created >= _yesterday && x.Created < _today).Select(x => x.User);

    /// <summary>
    /// 昨天下載的名稱。
    /// </summary>
    private IQueryable<string> YesterDayDownloads => database.Downloads.Where(x => x.Created >= _yesterday && x.Created < _today).Select(x => x.User);

    /// <inheritdoc/>
    public async Task InsertAsync(TwitterRecordModel model, CancellationToken cancellationToken = default)
    {
        // The record is added and saved at once, so each call is its own save.
        database.Records.Add(model);
        await database.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<TwitterRecordUpdateModel> GetUpdateAsync(string user, CancellationToken cancellationToken = default)
    {
        // "0" 代表取出最久沒有讀取的帳戶與社群
        var (userName, communityId) = user == "0"
            ? (await GetOldestAsync("Media", x => x.User, cancellationToken), await GetOldestAsync("Community", x => x.CommunityId, cancellationToken))
            : (user, user);
        // Both are user unless "0" is given; then the oldest account is preferred and the
        // community is used only when there is no account.
        var name = userName ?? communityId;
        // All records for the name are loaded, and count, record total and latest date are
        // computed in memory.
        var records = await database.Records.Where(x => x.User == name).ToListAsync(cancellationToken);
        // Directory is "{SaveLocation}/{name}", whose last segment the media helper stores as the
        // download's User.
        return new()
        {
            UserName = userName,
            CommunityId = communityId,
            Directory = $"{options.Value.SaveLocation}/{name}",
            Count = records.Sum(x => x.Count),
            Record = records.Count,
            LastDate = records.Count > 0 ? records.Max(x => x.Created) : null,
        };
    }

    /// <inheritdoc/>
    public Task<IEnumerable<string>> GetYesterDayAsync(CancellationToken cancellationToken = default) =>
        GetYesterDayAsync(YesterDayRecords, false, cancellationToken);

    /// <inheritdoc/>
    public Task<IEnumerable<string>> GetYesterDayCommunityAsync(CancellationToken cancellationToken = default) =>
        GetYesterDayAsync(YesterDayRecords, true, cancellationToken);

    /// <inheritdoc/>
    public Task<IEnumerable<string>> GetYesterDayMediaAsync(CancellationToken cancellationToken = default) =>
        GetYesterDayAsync(YesterDayDownloads, false, cancellationToken);

    /// <inheritdoc/>
    public Task<IEnumerable<string>> GetYesterDayCommunityMediaAsync(CancellationToken cancellationToken = default) =>
        GetYesterDayAsync(YesterDayDownloads, true, cancellationToken);

    /// <inheritdoc/>
    public Task<List<TwitterUserModel>> GetUserUrlAsync(CancellationToken cancellationToken = default) =>
        database.Users.OrderBy(x => x.Type).ThenBy(x => x.Fraction).ToListAsync(cancellationToken);

    /// <inheritdoc/>
    public Task UpdateFractionAsync(string type, string user, int fraction, CancellationToken cancellationToken = default) =>
        database.Users.Where(x => x.Type == type && x.User == user).ExecuteUpdateAsync(x => x.SetProperty(y => y.Fraction, fraction), cancellationToken);

    /// <summary>
    /// 取出最久沒有讀取的來源，從未讀取的優先。
    /// </summary>
    /// <param name="type">來源的類型。</param>
    /// <param name="selector">來源的名稱。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>來源的名稱，沒有來源時為空值。</returns>
    private async Task<string?> GetOldestAsync(string type, Expression<Func<TwitterUserModel, string?>> selector, CancellationToken cancellationToken)
    {
        // The selector picks the user or community column, so a source without that value yields
        // null; those are dropped below.
        var names = await database.Users.Where(x => x.Type == type).Select(selector).ToListAsync(cancellationToken);
        var records = await database.Records.Where(x => names.Contains(x.User)).Select(x => new { x.User, x.Created }).ToListAsync(cancellationToken);
        // A never-read source gets DateTime.MinValue from DefaultIfEmpty, so it wins: A last read
        // on the 3rd and B never read gives B. Ties go to the first name, and no names gives null.
        return names.OfType<string>().MinBy(x => records.Where(y => y.User == x).Select(y => y.Created).DefaultIfEmpty().Max());
    }

    /// <summary>
    /// 分出昨天的帳戶或社群，社群為來源中的社群編號。
    /// </summary>
    /// <param name="names">昨天的名稱。</param>
    /// <param name="isCommunity">是否取出社群。</param>
    /// <param name="cancellationToken">結束通知的訂戶。</param>
    /// <returns>不重覆的名稱。</returns>
    private async Task<IEnumerable<string>> GetYesterDayAsync(IQueryable<string> names, bool isCommunity, CancellationToken cancellationToken)
    {
        // Every community id is loaded, including nulls from sources that are plain accounts.
        var communities = await database.Users.Select(x => x.CommunityId).ToListAsync(cancellationToken);
        // Names are made distinct in the database. isCommunity true keeps names found among
        // community ids; false keeps the rest.
        return (await names.Distinct().ToListAsync(cancellationToken)).Where(x => communities.Contains(x) == isCommunity).ToList();
    }
}
