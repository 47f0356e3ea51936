/*
 * Checks, without running whole jobs, the rules that jobs depend on. These are percent rounding,
 * property mapping, parameter conversion from folders, early exits, the work duration limit, debug
 * error reporting, stopping at downloaded history, record queries and publisher filters. Some
 * tests resolve a helper from a Scope's service provider and call it directly, seeding rows
 * through Database first.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using NET.Extensions;
using Twitter.Helper;
using Twitter.Helper.Enums;
using Twitter.Helper.Extensions;
using Twitter.Helper.Models;
using Twitter.Helper.Options;
using Twitter.Job.Extensions;
using Twitter.Job.Parameters;

namespace SelvaRio.Job.Tests;

/// <summary>
/// 工作依賴的規則、分支與錯誤的路徑。
/// </summary>
public class RuleTests : Stand
{
    /// <summary>
    /// 只回傳讀取比例的工作階段。
    /// </summary>
    public class PercentHelper : DispatchProxy
    {
        public double Percent { get; set; }

        /// <summary>
        /// Every interface call made through the proxy returns Percent, so PostPercent and
        /// MediaPercent both read the same value.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => Percent;
    }

    [Fact]
    public void PercentText_RoundsMidpointAwayFromZero()
    {
        var helper = DispatchProxy.Create<ITwitterHelper, PercentHelper>();
        ((PercentHelper)(object)helper).Percent = 0.03125;

        // 0.03125 × 10000 = 312.5, which rounds away from zero to 313, and 313 / 100 = 3.13.
        // Banker's rounding would give 312 and "3.12%".
        Assert.Equal("3.13%", helper.GetPostPercentText());
        Assert.Equal("3.13%", helper.GetMediaPercentText());
    }

    [Fact]
    public void Map_CopiesPropertiesOfSameNameAndType()
    {
        var source = new TwitterRecordUpdateModel { UserName = "alice", CommunityId = "1", Directory = "d", Count = 2, LastDate = DateTime.Today };

        var media = source.Map<TwitterMediaParameter>();
        // Map copies only readable source properties that have a writable destination property of
        // the same name and type. The generic overload casts to object and uses the same path.
        var post = source.Map<TwitterRecordUpdateModel, TwitterCommunityPostParameter>();

        Assert.Equal(("alice", "1", "d", 2, DateTime.Today), (media.UserName, media.CommunityId, media.Directory, media.Count, media.LastDate));
        // TimelineEndByHistory has no counterpart in the source, so the expected true must come
        // from the freshly created parameter object.
        Assert.Equal(("1", 2, true), (post.CommunityId, post.Count, post.TimelineEndByHistory));
    }

    [Fact]
    public void Parameters_ConvertFromFolderNames()
    {
        var folder = Path.Combine(Folder, "users");
        Directory.CreateDirectory(Path.Combine(folder, "alice"));
        Directory.CreateDirectory(Path.Combine(folder, "bob"));

        TwitterUpdateParameter update = folder;
        TwitterRedoCommunityParameter redo = folder;
        TwitterUpdateCommunityParameter community = new TwitterOption { DownloadCommunityFolder = folder };

        // Order() makes the check independent of the order in which the file system lists
        // directories.
        Assert.Equal(["alice", "bob"], update.Users.Order());
        // The redo text is expected to count the two folders created above.
        Assert.Equal((TwitterChannel.Community, "2 個貼文與媒體"), (redo.Channel, redo.ToString()));
        Assert.Equal(["alice", "bob"], community.Communities.Order());
    }

    [Fact]
    public async Task EarlyExits_DeleteOrFailTheJob()
    {
        // With no community id or publisher, each job is expected to exit early with its own
        // message.
        Assert.Contains("# 社群編號為空，刪除任務", await RunAsync("CommunityPostAsync", new { }));
        Assert.Contains("發布者為空", await RunAsync("MediaAsync", new { }));

        // An empty webhook setting should delete the job before anything is sent.
        Settings["Twitter:SynologyChatWebhook"] = "";
        Assert.Contains("# 通知用的 Webhook 為空，刪除任務", await RunAsync("PostAsync", new { UserName = "alice", Directory = "alice" }));
        Assert.Equal("", Webhook);
    }

    [Fact]
    public async Task WorkDurationLimit_ExceededRestartsWithoutProgressError()
    {
        // A one-tick limit is exceeded at once, so each run must report overrun without also
        // failing to set its progress bar.
        var limit = TimeSpan.FromTicks(1);

        string[] outputs =
        [
            await RunAsync("PostAsync", new { UserName = "alice", Directory = "alice", WorkDurationLimit = limit }),
            await RunAsync("CommunityPostAsync", new { CommunityId = "2", WorkDurationLimit = limit }),
            await RunAsync("MediaAsync", new { UserName = "alice", Directory = "alice" }),
            await RunAsync("CommunityMediaAsync", new { CommunityId = "2", Directory = "2", WorkDurationLimit = limit }),
        ];

        Assert.All(outputs, x => Assert.Contains("# 讀取超過", x));
        Assert.All(outputs, x => Assert.DoesNotContain("設定進度條錯誤", x));
    }

    [Fact]
    public async Task MediaAsync_DebugModeStillReportsDrawingErrors()
    {
        Settings["Twitter:DebugMode"] = "true";
        using (var database = Database())
        {
            // TwitterPostModel has no User member, so User is written through the entry as a
            // shadow property. The media URL points at a file the stub does not hold.
            database.Pendings.Add(new() { PostId = "30", PostUser = "alice", MediaType = MediaType.Media, MediaLocation = 1, MediaUrl = "media/none.jpg" }).Property("User").CurrentValue = "alice";
            database.SaveChanges();
        }

        var output = await RunAsync("MediaAsync", new { UserName = "alice", Directory = "alice", WorkDurationLimit = 3600000 });

        // Even in debug mode, the HTTP error text and the media-read failure are expected in the
        // output.
        Assert.Contains("# 錯誤: Response status code does not indicate success", output);
        Assert.Contains("讀取媒體的過程中發生錯誤", output);
    }

    [Fact]
    public async Task TimelineEndByHistory_StopsAtDownloadedOnlyWhenFalse()
    {
        using (var database = Database())
        {
            // Marks post 102 of the "bulk" timeline as already downloaded.
            database.Downloads.Add(new() { User = "bulk", PostId = "102", MediaLocation = 1 });
            database.SaveChanges();
        }
        using var scope = Scope();
        var helper = scope.ServiceProvider.GetRequiredService<ITwitterHelper>();

        await helper.GetPostAsync("bulk");
        // Passing true reads past downloaded history, so the timeline is not expected to end here.
        await helper.ScrollPostAsync(true);
        Assert.False(helper.TimelineEnd);

        await helper.GetPostAsync("bulk");
        var (skip, posts) = await helper.ScrollPostAsync(false);
        Assert.True(helper.TimelineEnd);
        // Passing false stops at the downloaded post 102. That post counts as one skipped, and
        // only 103 is new.
        Assert.Equal((1, "103"), (skip, posts!.Single().PostId));
    }

    [Fact]
    public async Task RecordHelper_PicksOldestSourcesAndListsYesterday()
    {
        // Midday of the previous day, which counts as yesterday whatever the current time.
        var yesterday = DateTime.Today.AddHours(-12);
        using (var database = Database())
        {
            database.Users.AddRange(new() { Type = "Media", User = "alice" }, new() { Type = "Media", User = "bob" },
                new() { Type = "Community", User = "c", CommunityId = "1" }, new() { Type = "Community", User = "d", CommunityId = "2" });
            // Rows without Created take the current time, so bob's record and bob's download
            // belong to today.
            database.Records.AddRange(new() { User = "alice", Count = 3, Created = yesterday }, new() { User = "alice", Count = 2, Created = yesterday },
                new() { User = "bob", Count = 1 }, new() { User = "1", Count = 1, Created = yesterday });
            database.Downloads.AddRange(new() { User = "alice", Created = yesterday }, new() { User = "2", Created = yesterday }, new() { User = "bob" });
            database.SaveChanges();
        }
        using var scope = Scope();
        var records = scope.ServiceProvider.GetRequiredService<ITwitterRecordHelper>();

        var oldest = await records.GetUpdateAsync("0");
        var named = await records.GetUpdateAsync("alice");

        // The test expects alice as the oldest account, since her records are all from yesterday
        // while bob's is from today. It expects community 2, which has no read record at all.
        Assert.Equal(("alice", "2"), (oldest.UserName, oldest.CommunityId));
        // Count sums alice's two records (3 + 2 = 5), and Record counts the rows (2).
        Assert.Equal(("alice", "alice", Saved("alice"), 5, 2), (named.UserName, named.CommunityId, named.Directory, named.Count, named.Record));
        // Read lists come from records and media lists from downloads. Bob's rows are from today,
        // so he is excluded from both.
        Assert.Equal(["alice"], await records.GetYesterDayAsync());
        Assert.Equal(["1"], await records.GetYesterDayCommunityAsync());
        Assert.Equal(["alice"], await records.GetYesterDayMediaAsync());
        Assert.Equal(["2"], await records.GetYesterDayCommunityMediaAsync());
    }

    [Fact]
    public async Task ConvertAsync_KeepsOnlyPostUsersMatchingFilter()
    {
        using var scope = Scope();
        var media = scope.ServiceProvider.GetRequiredService<ITwitterMediaHelper>();
        var post = new TwitterPostModel { PostId = "7", PostUser = "bob", MediaUrl = "media/a.jpg", MediaLocation = 1 };

        // One filter entry whose Credential pattern fails to match is expected to reject the post,
        // even though its Account pattern matches "bob".
        await media.ConvertAsync(post, Saved("x"), [new TwitterMediaModel { Account = "^bo", Credential = "^car" }], true);
        Assert.False(File.Exists(Saved("x/7_1.jpg")));

        // Among several entries, one matching entry is enough to save the post.
        await media.ConvertAsync(post, Saved("x"), [new TwitterMediaModel { Account = "^car" }, new TwitterMediaModel { Account = "^bo" }], true);
        Assert.True(File.Exists(Saved("x/7_1.jpg")));

        // A null filter keeps everything. The copy with PostId 8 gives the saved file a new name,
        // so this check is not passed by the earlier file.
        await media.ConvertAsync(post with { PostId = "8" }, Saved("x"), (IEnumerable<TwitterMediaModel>?)null, true);
        Assert.True(File.Exists(Saved("x/8_1.jpg")));
    }
}
