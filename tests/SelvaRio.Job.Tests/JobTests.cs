/*
 * Runs each job once by name against the stub server, then checks what it left behind: saved
 * files, the webhook log, the job output and the database rows. RunAsync takes a job name and an
 * optional anonymous parameter object and returns output text for the assertions to search. Saved
 * turns a relative name into a file path the test can read. Settings changes configuration before
 * a run. Tests whose jobs look up tracked sources call AddSources first, so that the users table
 * holds one account and one community.
 */
namespace SelvaRio.Job.Tests;

/// <summary>
/// 每個工作從程式對替身執行一次。
/// </summary>
public class JobTests : Stand
{
    /// <summary>
    /// 加入帳戶 alice 與社群 1 的來源。
    /// </summary>
    private void AddSources()
    {
        using var database = Database();
        // Type "Media" marks an account and "Community" marks a community, and only the community
        // row carries a CommunityId.
        database.Users.AddRange(new() { Type = "Media", User = "alice" }, new() { Type = "Community", User = "one", CommunityId = "1" });
        database.SaveChanges();
    }

    /// <summary>
    /// 下載參數中的一個媒體。
    /// </summary>
    private static object Post(string id, string type, string? media = null, int days = 0) => new
    {
        PostId = id, PostUser = "alice", PostUrl = $"alice/status/{id}", PostTimestamp = DateTimeOffset.Now.AddDays(-days), MediaType = type, MediaLocation = 1, MediaUrl = media,
    };

    [Fact]
    public async Task PostAsync_ReadsEveryPageThenDownloadsAndNotifies()
    {
        var output = await RunAsync("PostAsync", new { UserName = "alice", Directory = "alice" });

        // The estimate and the stored record count are both 4, while the notification below
        // reports 3 reads. Each stub media file is expected to hold its own name, so the file
        // content shows which source was saved.
        Assert.Contains("# 預估: 4 張", output);
        Assert.Equal("a.jpg", File.ReadAllText(Saved("alice/1_1.jpg")));
        Assert.Equal("b.jpg", File.ReadAllText(Saved("alice/1_2.jpg")));
        Assert.Contains("使用者: alice\n連結: https://x.com/alice\n讀取: 3 張", Webhook);
        using var database = Database();
        // Single also fails if the run stored more than one record for alice.
        Assert.Equal(4, database.Records.Single(x => x.User == "alice").Count);
    }

    [Fact]
    public async Task CommunityPostAsync_DownloadsIntoCommunityFolder()
    {
        await RunAsync("CommunityPostAsync", new { CommunityId = "1" });

        // Community downloads go into a folder named after the community id, and each file is
        // named post id, underscore, media position.
        Assert.True(File.Exists(Saved("1/7_1.jpg")) && File.Exists(Saved("1/8_1.jpg")));
        Assert.Contains("社群: 1\n連結: https://x.com/i/communities/1\n讀取: 2 張", Webhook);
    }

    [Fact]
    public async Task RecommendPostAsync_NotifiesEachPostUser()
    {
        var output = await RunAsync("RecommendPostAsync");

        Assert.Contains("# 通知: grace", output);
        // A recommended post's notification links the post URL as the stub timeline gave it,
        // without the base address.
        Assert.Contains("使用者: dave\n連結: dave/status/11", Webhook);
    }

    [Fact]
    public async Task MediaAsync_DrawsPendingVideoThumbThenReadsMedia()
    {
        await RunAsync("PostAsync", new { UserName = "alice", Directory = "alice" });
        // The post run is expected to leave post 2's video thumbnail undrawn, and the media run
        // below is checked against that.
        Assert.False(File.Exists(Saved("alice/2_1.jpg")));

        var output = await RunAsync("MediaAsync", new { UserName = "alice", Directory = "alice" });

        // The category line reports the pending VideoThumb media for alice.
        Assert.Contains("# 類別: VideoThumb x alice = 2 + 1", output);
        Assert.Equal("c.jpg", File.ReadAllText(Saved("alice/2_1.jpg")));
        Assert.True(File.Exists(Saved("alice/4_1.png")) && File.Exists(Saved("alice/6_1.jpg")));
        using var database = Database();
        // After the media run, no pending row may remain.
        Assert.Empty(database.Pendings);
    }

    [Fact]
    public async Task CommunityMediaAsync_DownloadsImagesAndVideos()
    {
        await RunAsync("CommunityMediaAsync", new { CommunityId = "1", Directory = "1" });

        // Community images are expected under a folder prefixed with "!", while the video stays in
        // the plain community folder.
        Assert.True(File.Exists(Saved("!/1/9_1.png")));
        Assert.Equal("v_640x360.mp4", File.ReadAllText(Saved("1/10_1.mp4")));
        Assert.Contains("社群: 1", Webhook);
    }

    [Fact]
    public async Task DownloadImageAsync_SkipsExpiredAndVideoThumb()
    {
        Settings["Twitter:SavedDay"] = "30";

        // With SavedDay at 30, post 4 is 31 days old, one day past the limit, and post 2 is a
        // video thumbnail. Only post 1 should be saved.
        await RunAsync("DownloadImageAsync", new { User = "alice", Posts = new[] { Post("1", "Media", "media/a.jpg"), Post("2", "VideoThumb", "media/c.jpg"), Post("4", "Media", "media/d.png", 31) } });

        Assert.True(File.Exists(Saved("alice/1_1.jpg")));
        Assert.False(File.Exists(Saved("alice/2_1.jpg")));
        Assert.False(File.Exists(Saved("alice/4_1.png")));
    }

    [Fact]
    public async Task DownloadVideoAsync_SavesHighestSource()
    {
        await RunAsync("DownloadVideoAsync", new { User = "alice", Posts = new[] { Post("3", "Video") } });

        Assert.Equal("v_1280x720.mp4", File.ReadAllText(Saved("alice/3_1.mp4")));
    }

    [Fact]
    public async Task UpdateAsync_ReadsPostsAndMediaOfOldestAccount()
    {
        AddSources();

        // User "0" asks for the oldest tracked source, so the job needs the rows from AddSources.
        // The missing-publisher message must not appear.
        var output = await RunAsync("UpdateAsync", new { Medias = new[] { new { Type = "Media", Account = "alice" } }, Posts = new[] { new { User = "0" } } });

        Assert.DoesNotContain("發布者為空", output);
        Assert.True(File.Exists(Saved("alice/1_1.jpg")) && File.Exists(Saved("alice/6_1.jpg")));
    }

    [Fact]
    public async Task UpdateCommunityAsync_ReadsCommunityPosts()
    {
        await RunAsync("UpdateCommunityAsync", new { CommunityId = "1" });

        Assert.True(File.Exists(Saved("1/7_1.jpg")));
    }

    [Fact]
    public async Task RedoAsync_StartsMediaCommunityMediaAndCommunityPosts()
    {
        AddSources();

        var output = await RunAsync("RedoAsync", new
        {
            Medias = new[] { new { Type = "Media", Account = "alice" }, new { Type = "Community", Account = "bob" } },
            Posts = new[] { new { Type = "Community", Account = "1" } },
        });

        Assert.DoesNotContain("發布者為空", output);
        Assert.DoesNotContain("社群編號為空", output);
        Assert.True(File.Exists(Saved("alice/4_1.png")));
        Assert.True(File.Exists(Saved("!/1/9_1.png")));
        // Either community post counts as success.
        Assert.True(File.Exists(Saved("1/7_1.jpg")) || File.Exists(Saved("1/8_1.jpg")));
    }

    [Fact]
    public async Task SummaryAsync_StartsUpdateOfOldestAccount()
    {
        AddSources();

        var output = await RunAsync("SummaryAsync");

        // The expected line depends on whether the test runs during the noon hour.
        Assert.Contains(DateTimeOffset.Now.Hour == 12 ? "# 社群數量: 0" : "# 現在不是 12 點", output);
        Assert.True(File.Exists(Saved("alice/1_1.jpg")));
    }

    [Fact]
    public async Task UpdateUserUrlAsync_RenumbersFractionsPerType()
    {
        using (var database = Database())
        {
            // The row with no Type stands for a deleted source.
            database.Users.AddRange(new() { Type = "Media", User = "alice", Fraction = 5 }, new() { Type = "Media", User = "zed", Fraction = 9 },
                new() { Type = "Community", User = "one", Fraction = 3 }, new() { User = "gone", Fraction = 7 });
            database.SaveChanges();
        }

        await RunAsync("UpdateUserUrlAsync");

        using var check = Database();
        // Renumbering is expected within each type, following the old order. The Media fractions 5
        // and 9 become 1 and 2, Community 3 becomes 1, and the untyped row keeps 7. Ordering puts
        // the null Type first.
        Assert.Equal(["gone:7", "one:1", "alice:1", "zed:2"], check.Users.OrderBy(x => x.Type).ThenBy(x => x.Fraction).Select(x => $"{x.User}:{x.Fraction}"));
    }
}
