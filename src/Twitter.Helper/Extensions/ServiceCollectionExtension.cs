/*
 * Registers the Twitter options, two named HTTP clients, the SQLite database and the four helpers.
 * Each helper is scoped, gets its named client passed in explicitly and takes its other
 * constructor arguments from the container. Helpers resolved in one scope therefore share one
 * TwitterDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Twitter.Helper.Options;

namespace Twitter.Helper.Extensions;

/// <summary>
/// 容器功能的延伸。
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    /// 加入 Twitter 的商務邏輯物件、設定、用戶端與資料庫。
    /// </summary>
    /// <param name="services">服務的集合。</param>
    /// <param name="twitterClient">連到 X 的用戶端名稱。</param>
    /// <param name="chatClient">連到 Synology Chat 的用戶端名稱。</param>
    /// <param name="isDebug">除錯模式。</param>
    /// <returns>服務的集合。</returns>
    public static IServiceCollection AddTwitterHelper(this IServiceCollection services, string twitterClient, string chatClient, bool isDebug)
    {
        // |= lets the argument only turn debug mode on; a true value from configuration stays
        // true.
        services.AddOptions<TwitterOption>().BindConfiguration("Twitter").Configure(x => x.DebugMode |= isDebug);
        // The base address is read from options each time a client is created, so relative paths
        // such as "login" resolve against it.
        services.AddHttpClient(twitterClient, (provider, client) => client.BaseAddress = new(provider.GetRequiredService<IOptions<TwitterOption>>().Value.BaseAddress));
        services.AddHttpClient(chatClient);
        // Falls back to a twitter.db file when no "Twitter" connection string is configured.
        services.AddDbContext<TwitterDbContext>((provider, builder) =>
            builder.UseSqlite(provider.GetRequiredService<IConfiguration>().GetConnectionString("Twitter") ?? "Data Source=twitter.db"));

        static HttpClient Client(IServiceProvider provider, string name) => provider.GetRequiredService<IHttpClientFactory>().CreateClient(name);
        // TryAdd keeps any registration made earlier for the same interface.
        services.TryAddScoped<ITwitterHelper>(x => ActivatorUtilities.CreateInstance<TwitterHelper>(x, Client(x, twitterClient)));
        services.TryAddScoped<ITwitterMediaHelper>(x => ActivatorUtilities.CreateInstance<TwitterMediaHelper>(x, Client(x, twitterClient)));
        services.TryAddScoped<ITwitterNotifyHelper>(x => ActivatorUtilities.CreateInstance<TwitterNotifyHelper>(x, Client(x, chatClient)));
        services.TryAddScoped<ITwitterRecordHelper, TwitterRecordHelper>();
        return services;
    }
}
