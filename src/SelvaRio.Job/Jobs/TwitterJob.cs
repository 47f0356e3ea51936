/*
 * Scheduling entry points that mostly fan work out to the media and post jobs through Hangfire
 * instead of doing it inline. Update and redo requests enqueue one job per kind of input, and a
 * Recaptcha flag then turns the request itself into a failure after the jobs are queued. The daily
 * summary always queues an update and, in the noon hour, writes yesterday's records to the
 * console. A maintenance job renumbers the rule values of stored user URLs. Enqueued calls pass
 * null for the context and Hangfire supplies it when the job runs.
 */
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using NET.Extensions;
using Twitter.Helper;
using Twitter.Helper.Models;
using Twitter.Job.Parameters;

namespace Twitter.Job.Jobs;

/// <summary>
/// 抓取貼文圖片後，把它繪製成漫畫的工作。
/// </summary>
internal class TwitterJob(ITwitterMediaJob twitterMediaJob, ITwitterPostJob twitterPostJob, ITwitterDownloadJob twitterDownloadJob, ITwitterRecordHelper twitterRecordHelper) : ITwitterJob
{
    #region 建構式

    /// <summary>
    /// Twitter 的媒體工作物件。
    /// </summary>
    private readonly ITwitterMediaJob _twitterMediaJob = twitterMediaJob;

    /// <summary>
    /// Twitter 的貼文工作物件。
    /// </summary>
    private readonly ITwitterPostJob _twitterPostJob = twitterPostJob;

    /// <summary>
    /// Twitter 的下載工作物件。
    /// </summary>
    private readonly ITwitterDownloadJob _twitterDownloadJob = twitterDownloadJob;

    /// <summary>
    /// Twitter 的記錄商務邏輯物件。
    /// </summary>
    private readonly ITwitterRecordHelper _twitterRecordHelper = twitterRecordHelper;

    /// <inheritdoc />
    public Task UpdateAsync(PerformContext? context, TwitterUpdateParameter parameter, CancellationToken cancellationToken = default)
    {
        // Media entries go to MediaAsync with User "0" and no Directory or UserName, so that job
        // takes its lookup path and re-enqueues itself with stored settings.
        if (parameter.Medias?.Any() is true)
        {
            BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.MediaAsync(null, new()
            {
                Medias = parameter.Medias,
                TimelineEndByHistory = parameter.TimelineEndByHistory,
                DebugMode = parameter.DebugMode,
                User = "0",
            }, cancellationToken));
        }

        if (parameter.Posts?.Any() is true)
        {
            BackgroundJob.Enqueue<ITwitterPostJob>(job => job.PostAsync(null, new(parameter), cancellationToken));
        }

        if (parameter.Recaptcha is true)
        {
            // The exception comes after the enqueues, so the queued jobs still run; with zero
            // retries this job simply stays failed.
            throw new("重覆錯誤時暫停匯入作業");
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public async Task UpdateCommunityAsync(PerformContext? context, TwitterUpdateCommunityParameter parameter, CancellationToken cancellationToken = default)
    {
        // 查詢特定社群的最後紀錄
        var model = await _twitterRecordHelper.GetUpdateAsync(parameter.CommunityId ?? "0", cancellationToken);
        // The stored record for the community, or for "0" when none is given, is mapped into a
        // post parameter, with TimelineEndByHistory forced to false whatever the record held.
        var updateParameter = model.Map<TwitterRecordUpdateModel, TwitterCommunityPostParameter>();
        updateParameter.TimelineEndByHistory = false;

        // 重起繪圖工作
        BackgroundJob.Enqueue<ITwitterPostJob>(job => job.CommunityPostAsync(null, updateParameter, cancellationToken));
    }

    /// <inheritdoc/>
    public Task RedoAsync(PerformContext? context, TwitterRedoParameter parameter, CancellationToken cancellationToken = default)
    {
        if (parameter.Medias?.Any() is true)
        {
            // Medias are split by Type; both media jobs are enqueued even when one subset is
            // empty, and entries of any other type go to neither.
            var medias = parameter.Medias?.Where(x => x.Type is Helper.Enums.MediaType.Media);
            var communityMedias = parameter.Medias?.Where(x => x.Type is Helper.Enums.MediaType.Community);
            BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.MediaAsync(null, new()
            {
                TimelineEndByHistory = parameter.TimelineEndByHistory,
                Medias = medias,
                User = "0",
            }, cancellationToken));

            BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.CommunityMediaAsync(null, new()
            {
                TimelineEndByHistory = parameter.TimelineEndByHistory,
                Medias = communityMedias,
                User = "0",
            }, cancellationToken));
        }

        if (parameter.Posts?.Any() is true)
        {
            // Each post entry with a Credential, or else an Account, becomes its own community
            // post job; duplicates are not merged, so a repeated ID queues repeated jobs.
            foreach (var communityId in parameter.Posts.Select(x => x.Credential ?? x.Account).WhereNotNull())
            {
                BackgroundJob.Enqueue<ITwitterPostJob>(job => job.CommunityPostAsync(null, new()
                {
                    TimelineEndByHistory = parameter.TimelineEndByHistory,
                    CommunityId = communityId,
                }, cancellationToken));
            }
        }

        if (parameter.Recaptcha is true)
        {
            throw new("重覆錯誤時暫停匯入作業");
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public async Task SummaryAsync(PerformContext? context, CancellationToken cancellationToken = default)
    {
        // 4 點更新一次
        BackgroundJob.Enqueue<ITwitterJob>(job => job.UpdateAsync(null, new()
        {
            TimelineEndByHistory = false,
            Posts = new[]
            {
                new TwitterPostParameter
                {
                    User = "0",
                },
            },
        }, cancellationToken));

        // 檢查是不是 12 點，12 點啟動隔日排程
        var today = DateTimeOffset.Now;
        // The hour comes from local server time, so the listing below runs only for runs starting
        // between 12:00 and 12:59; other runs return after queuing the update above, which happens
        // on every run.
        if (today.Hour != 12)
        {
            context!.WriteLine("# 現在不是 12 點");
            return;
        }

        // 取得社群的資料
        var listCommunity = await _twitterRecordHelper.GetYesterDayCommunityAsync(cancellationToken);
        // The four lists are only written to the console and nothing is enqueued from them; Count
        // and Join each enumerate the result.
        context!.WriteLine("# 社群數量: {0}", listCommunity.Count());
        context!.WriteLine("# 社群名稱: {0}", string.Join("\n", listCommunity));
        foreach (var community in listCommunity)
        {
            context!.WriteLine("# 社群網址: https://x.com/i/communities/{0}", community);
        }

        // 取得使用者的資料
        var listUser = await _twitterRecordHelper.GetYesterDayAsync(cancellationToken);
        context!.WriteLine("# 使用者數量: {0}", listUser.Count());
        context!.WriteLine("# 使用者名稱: {0}", string.Join("\n", listUser));
        foreach (var user in listUser)
        {
            context!.WriteLine("# 使用者網址: https://x.com/{0}", user);
        }

        // 取得媒體的資料
        var listMedia = await _twitterRecordHelper.GetYesterDayMediaAsync(cancellationToken);
        context!.WriteLine("# 媒體數量: {0}", listMedia.Count());
        context!.WriteLine("# 媒體名稱: {0}", string.Join("\n", listMedia));
        foreach (var media in listMedia)
        {
            context!.WriteLine("# 媒體網址: https://x.com/{0}/media", media);
        }

        // 取得媒體的資料
        var listCommunityMedia = await _twitterRecordHelper.GetYesterDayCommunityMediaAsync(cancellationToken);
        context!.WriteLine("# 媒體數量: {0}", listCommunityMedia.Count());
        context!.WriteLine("# 社群媒體名稱: {0}", string.Join("\n", listCommunityMedia));
        foreach (var community in listCommunityMedia)
        {
            context!.WriteLine("# 社群媒體網址: https://x.com/i/communities/{0}/media", community);
        }
    }

    /// <inheritdoc/>
    public async Task UpdateUserUrlAsync(PerformContext? context, CancellationToken cancellationToken = default)
    {
        // 取得社群的資料
        var listUserUrl = await _twitterRecordHelper.GetUserUrlAsync(cancellationToken);
        context!.WriteLine("# 使用者數量: {0}", listUserUrl.Count);
        context!.WriteLine("# 使用者類型: {0}", string.Join(" 、 ", listUserUrl.Select(x => $"{x.Type}")));
        context!.WriteLine();

        // 假如來源不同，當前的規則以位置的上限數字加 1 作為規則的識別值
        var currentRule = 0;
        // First needs at least one row, so an empty result ends the job with an exception.
        // Numbering restarts whenever Type differs from the previous non-deleted row: types A, A,
        // B give A-1, A-2, B-1, and a type that reappears after another starts again at 1.
        var currentValue = listUserUrl.First().Type;
        foreach (var userUrl in listUserUrl)
        {
            // 已被刪除
            if (userUrl.Type is null) continue;

            // 假如來源不同重編號
            if (currentValue != userUrl.Type)
            {
                currentRule = 0;
                currentValue = userUrl.Type;
                context!.WriteLine();
            }

            // 編號依次累計
            currentRule++;
            // Only rows whose stored Fraction differs from the computed number are written back,
            // and rows with a null Type are skipped without using up a number.
            context!.WriteLine("# {0}-設定: {1}，帳戶: {2}，名稱: {3}，稱號: {4}", userUrl.Type, currentRule, userUrl.User, userUrl.Credential ?? "－", userUrl.CommunityId ?? "－");

            // 假如規則的數值和編號一樣不做更動
            if (currentRule == userUrl.Fraction) continue;

            // 更新數值
            await _twitterRecordHelper.UpdateFractionAsync(userUrl.Type!, userUrl.User!, currentRule);
        }
    }
    #endregion
}
