// 代替 X (x.com) 與 Synology Chat 的 Webhook 的替身伺服器，只有 Twitter.Helper 呼叫的網址。
// dotnet run --project stubs/Twitter.Stub -- --urls http://127.0.0.1:5080 --data <file.json>
// 資料檔：{ "pageSize": n, "timelines": { "路徑": [貼文] }, "videos": { "貼文編號": ["來源網址"] } }
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var dataFile = Path.GetFullPath(app.Configuration["data"] ?? throw new ArgumentException("缺少 --data <file.json>"));
var folder = Path.GetDirectoryName(dataFile)!;
var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
var pageSize = (int)data["pageSize"]!;

// Every login succeeds here whatever the request holds; no credentials are checked.
app.MapPost("login", () => Results.Ok());

// Synology Chat：payload 欄位的 JSON 中的 text
app.MapPost("webhook", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var text = (string)JsonNode.Parse(form["payload"].ToString())!["text"]!;
    File.AppendAllText(Path.Combine(folder, "webhook.log"), text + "\n");
    Console.WriteLine($"webhook: {text}");
});

app.MapGet("media/{file}", (string file) => Results.File(Path.Combine(folder, "media", Path.GetFileName(file))));

// 貼文的頁面：<video> 中列出資料檔中的來源
app.MapGet("{user}/status/{id}", (string user, string id) =>
    data["videos"]?[id] is JsonArray sources
        ? Results.Content($"<html><body><video>{string.Concat(sources.Select(x => $"<source src=\"{x}\" type=\"video/mp4\">"))}</video></body></html>", "text/html")
        : Results.NotFound());

// 時間軸：每頁 pageSize 筆，cursor 為下一頁的開始位置
app.MapGet("{**path}", (string path, int? cursor) =>
{
    if (data["timelines"]?[path] is not JsonArray posts) return Results.NotFound();
    var start = cursor ?? 0;
    var next = start + pageSize < posts.Count ? $"{start + pageSize}" : null;
    return Results.Json(new { total = posts.Count, cursor = next, posts = posts.Skip(start).Take(pageSize) });
});

app.Run();
