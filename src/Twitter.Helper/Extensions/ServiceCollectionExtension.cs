using Microsoft.Extensions.DependencyInjection;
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
        services.AddOptions<TwitterOption>().BindConfiguration("Twitter").Configure(x => x.DebugMode |= isDebug);
        return services;
    }
}
