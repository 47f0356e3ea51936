/*
 * Runs the Twitter jobs on a Hangfire server with in-memory storage. With no arguments it
 * schedules an hourly summary and runs as a service. With arguments it enqueues one named job,
 * then stops once no work is left.
 */
using System.Text.Json;
using Hangfire;
using Hangfire.Server;
using Hangfire.States;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Twitter.Job;
using Twitter.Job.Extensions;

// 主機：加入 Twitter 的工作與 Hangfire 的伺服器
// 沒有參數時作為服務執行；有參數時 <方法> [參數.json] 加入該工作，執行到沒有排隊或執行中的工作為止
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddTwitterJob(builder.Environment.IsDevelopment());
builder.Services.AddHangfire(x => x.UseInMemoryStorage());
// Only jobs placed in one of these queues are picked up by this server; "default" covers jobs that
// name no queue.
builder.Services.AddHangfireServer(x => x.Queues = ["twitter", "twitter_download", "twitter_video_download", "database", "default"]);
using var host = builder.Build();

if (args.Length == 0)
{
    // Storage is in memory, so the recurring job is added again on each start; the fixed id
    // "summary" makes AddOrUpdate replace rather than duplicate it.
    host.Services.GetRequiredService<IRecurringJobManager>().AddOrUpdate<ITwitterJob>("summary", x => x.SummaryAsync(null, CancellationToken.None), Cron.Hourly());
    await host.RunAsync();
    return;
}

// 在四個工作介面中依名稱找出方法，參數檔轉成它的參數型別
var method = new[] { typeof(ITwitterJob), typeof(ITwitterPostJob), typeof(ITwitterMediaJob), typeof(ITwitterDownloadJob) }
    .Select(x => x.GetMethod(args[0])).OfType<System.Reflection.MethodInfo>().FirstOrDefault() ?? throw new ArgumentException($"找不到工作：{args[0]}");
// Token and PerformContext get placeholders that Hangfire fills when it performs the job. Every
// other parameter is deserialized from the same file, so args[1] is required whenever the method
// has one.
var values = method.GetParameters().Select(x => x.ParameterType == typeof(CancellationToken) ? CancellationToken.None
    : x.ParameterType == typeof(PerformContext) ? null
    : JsonSerializer.Deserialize(File.ReadAllText(args[1]), x.ParameterType)).ToArray();

await host.StartAsync();
host.Services.GetRequiredService<IBackgroundJobClient>().Create(new(method.DeclaringType, method, values), new EnqueuedState());

// 等到連續兩次都沒有排隊或執行中的工作
var monitor = JobStorage.Current.GetMonitoringApi();
// Polls every 500 ms. A processing job or a non-empty queue resets the counter to 0, so the loop
// exits only after two idle checks in a row, at least one second after start.
for (var idle = 0; idle < 2; idle = monitor.ProcessingCount() > 0 || monitor.Queues().Any(x => x.Length > 0) ? 0 : idle + 1)
{
    await Task.Delay(500);
}
await host.StopAsync();
