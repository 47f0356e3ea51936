/*
 * Runs end-to-end tests against a stub HTTP server that stands in for X. The first time Stand is
 * used, StartStub writes generated timeline data and media files into a shared temporary folder
 * and starts the Twitter.Stub assembly in this process on a free loopback port. `_data` is
 * declared before `_url`, so that folder exists before StartStub writes into it. Each Stand
 * instance gets its own folder, SQLite database and download location, exposed through Settings.
 * RunAsync runs SelvaRio.dll as a child process with those settings, while Scope and Database read
 * the same settings in-process.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Twitter.Helper;
using Twitter.Job.Extensions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelvaRio.Job.Tests;

/// <summary>
/// 測試的環境：在空的連接埠啟動 X 的替身，每個測試有自己的資料庫與存放目錄，程式以另一個行程執行。
/// </summary>
public class Stand
{
    /// <summary>
    /// 替身的資料目錄與網址。
    /// </summary>
    private static readonly string _data = Directory.CreateTempSubdirectory("selvario").FullName, _url = StartStub();

    /// <summary>
    /// 這個測試的目錄。
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("selvario").FullName;

    /// <summary>
    /// 程式的設定。
    /// </summary>
    public Dictionary<string, string?> Settings { get; }

    /// <summary>
    /// 建立新的資料庫與存放目錄。
    /// </summary>
    public Stand()
    {
        // The webhook log is shared by all tests, so clearing it here limits Webhook to this
        // test's messages; this depends on test parallelization being disabled above.
        File.Delete(Path.Combine(_data, "webhook.log"));
        // The keys use configuration's colon hierarchy: Scope passes them to in-memory
        // configuration unchanged, and RunAsync rewrites them as environment variables.
        Settings = new()
        {
            ["ConnectionStrings:Twitter"] = $"Data Source={Folder}/twitter.db",
            ["Twitter:BaseAddress"] = _url,
            ["Twitter:SynologyChatWebhook"] = $"{_url}webhook",
            ["Twitter:SaveLocation"] = Path.Combine(Folder, "download"),
            ["Twitter:LoginName"] = "tester",
            ["Twitter:IncreaseWorkDuration"] = "60",
        };
    }

    /// <summary>
    /// 替身收到的 Webhook 文字。
    /// </summary>
    public static string Webhook => File.Exists(Path.Combine(_data, "webhook.log")) ? File.ReadAllText(Path.Combine(_data, "webhook.log")) : "";

    /// <summary>
    /// 存放目錄中的檔案。
    /// </summary>
    /// <param name="path">相對的路徑。</param>
    /// <returns>完整的路徑。</returns>
    public string Saved(string path) => Path.Combine(Folder, "download", path);

    /// <summary>
    /// 以程式執行一個工作，直到沒有排隊或執行中的工作。
    /// </summary>
    /// <param name="method">工作的方法。</param>
    /// <param name="parameter">參數。</param>
    /// <returns>程式的輸出。</returns>
    public async Task<string> RunAsync(string method, object? parameter = null)
    {
        // Serializing a null parameter writes the JSON literal null, so the child process always
        // receives a file path.
        var file = Path.Combine(Folder, "parameter.json");
        File.WriteAllText(file, JsonSerializer.Serialize(parameter));
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "SelvaRio.dll"), method, file]) { RedirectStandardOutput = true, RedirectStandardError = true };
        // "ConnectionStrings:Twitter" becomes "ConnectionStrings__Twitter"; .NET
        // environment-variable configuration reads a double underscore as the section separator.
        foreach (var (key, value) in Settings) start.Environment[key.Replace(":", "__")] = value;
        using var process = Process.Start(start)!;
        // The stdout read is started before stderr is awaited, so both pipes drain together and
        // the child cannot block on a full buffer.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Returns stdout followed by stderr, so callers can search one string for messages from
        // either stream.
        return await output + error;
    }

    /// <summary>
    /// 以程式的設定建立服務的範圍。
    /// </summary>
    /// <returns>服務的範圍。</returns>
    public IServiceScope Scope() => new ServiceCollection()
        .AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(Settings).Build())
        .AddTwitterJob().BuildServiceProvider().CreateScope();

    /// <summary>
    /// 開啟這個測試的資料庫。
    /// </summary>
    /// <returns>資料庫。</returns>
    public TwitterDbContext Database() => new(new DbContextOptionsBuilder<TwitterDbContext>().UseSqlite(Settings["ConnectionStrings:Twitter"]).Options);

    /// <summary>
    /// 寫出替身的資料，在空的連接埠啟動替身。
    /// </summary>
    /// <returns>替身的網址。</returns>
    private static string StartStub()
    {
        // Post "1" appears twice with locations 1 and 2, giving one post with two media items;
        // location defaults to 1.
        static object Post(string id, string user, string type, string? media = null, int location = 1) =>
            new { postId = id, postUser = user, postUrl = $"{user}/status/{id}", postTimestamp = DateTimeOffset.Now, mediaType = type, mediaLocation = location, mediaUrl = media };
        // The timeline keys are request paths under the stub's base address, and videos maps a
        // post id to its video URLs.
        var data = new
        {
            pageSize = 2,
            timelines = new Dictionary<string, object[]>
            {
                ["alice/posts"] = [Post("1", "alice", "Media", "media/a.jpg"), Post("1", "alice", "Media", "media/b.jpg", 2), Post("2", "alice", "VideoThumb", "media/c.jpg"), Post("3", "alice", "Video")],
                ["alice/media"] = [Post("4", "alice", "Media", "media/d.png"), Post("5", "alice", "Media", "media/a.jpg"), Post("6", "alice", "Media", "media/b.jpg")],
                ["i/communities/1/posts"] = [Post("7", "bob", "Community", "media/a.jpg"), Post("8", "carol", "Community", "media/b.jpg")],
                ["i/communities/1/media"] = [Post("9", "bob", "Community", "media/d.png"), Post("10", "carol", "Video")],
                ["i/communities/2/posts"] = [Post("20", "ivan", "Community", "media/a.jpg"), Post("21", "ivan", "Community", "media/b.jpg"), Post("22", "ivan", "Community", "media/d.png")],
                ["i/communities/2/media"] = [Post("23", "ivan", "Community", "media/a.jpg"), Post("24", "ivan", "Community", "media/b.jpg"), Post("25", "ivan", "Community", "media/d.png")],
                ["home"] = [Post("11", "dave", "Media"), Post("12", "erin", "Media"), Post("13", "frank", "Media"), Post("14", "grace", "Media"), Post("15", "heidi", "Media")],
                ["bulk/posts"] = [.. Enumerable.Range(100, 64).Select(x => Post($"{x}", "bulk", "Media"))],
            },
            videos = new Dictionary<string, string[]> { ["3"] = ["/media/v_320x180.mp4", "/media/v_1280x720.mp4"], ["10"] = ["/media/v_640x360.mp4"] },
        };
        // The data file must exist before the stub starts, because its path is passed to the stub
        // as --data.
        File.WriteAllText(Path.Combine(_data, "data.json"), JsonSerializer.Serialize(data));
        Directory.CreateDirectory(Path.Combine(_data, "media"));
        foreach (var name in new[] { "a.jpg", "b.jpg", "c.jpg", "d.png", "v_320x180.mp4", "v_640x360.mp4", "v_1280x720.mp4" })
        {
            // Each media file holds its own name as content, so a downloaded file can be
            // identified by reading it.
            File.WriteAllText(Path.Combine(_data, "media", name), name);
        }

        // Binding to port 0 makes the OS pick a free port; the listener is stopped so the stub can
        // bind that port.
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();
        string[] args = ["--urls", url, "--data", Path.Combine(_data, "data.json")];
        // The stub's entry point runs on the thread pool for the life of the test process; args is
        // wrapped as the single string[] parameter.
        var task = Task.Run(() => Assembly.Load("Twitter.Stub").EntryPoint!.Invoke(null, [args]));

        using var client = new HttpClient();
        // Polls GET home up to 100 times, 100 ms apart, which is about ten seconds. A failed
        // request or a non-success status leads to a sleep and another try.
        for (var i = 0; i < 100; i++)
        {
            try { return client.GetAsync($"{url}home").Result.IsSuccessStatusCode ? url : throw new(); }
            catch { Thread.Sleep(100); }
        }
        // task.Exception holds the stub's own failure only if its entry point has already faulted;
        // otherwise it is null.
        throw new("替身沒有啟動", task.Exception);
    }
}
