/*
 * Registers the Twitter job services: the helper layer is added with two fixed option names and
 * the debug flag, then each of the four job interfaces is mapped to its implementation with a
 * scoped lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Twitter.Helper.Extensions;
using Twitter.Job.Jobs;
using NET.Extensions;

namespace Twitter.Job.Extensions;

/// <summary>
/// 容器功能的延伸。
/// </summary>
public static class ServiceCollectionExtension
{
    /// <summary>
    /// 加入文章相關服務。
    /// </summary>
    /// <param name="services">網服務的集合。</param>
    /// <param name="isDebug">除錯模式。</param>
    /// <returns>網服務的集合。</returns>
    public static IServiceCollection AddTwitterJob(this IServiceCollection services, bool isDebug = false)
    {
        services.AddTwitterHelper("TWITTER", "TWITTER_CHAT", isDebug);

        // TryAddScoped leaves any existing registration of an interface in place, so a
        // registration made earlier wins over these.
        services.TryAddScoped<ITwitterJob, TwitterJob>();
        services.TryAddScoped<ITwitterPostJob, TwitterPostJob>();
        services.TryAddScoped<ITwitterMediaJob, TwitterMediaJob>();
        services.TryAddScoped<ITwitterDownloadJob, TwitterDownloadJob>();
        return services;
    }
}
