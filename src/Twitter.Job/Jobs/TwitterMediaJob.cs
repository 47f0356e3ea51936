/*
 * Hangfire jobs that scrape the media timeline of a Twitter/X community or user and hand the
 * results to download jobs. Each run checks its input and the notify webhook, logs in, and reads
 * the first page of media. It then keeps scrolling until the helper reports the end of the
 * timeline or the job is cancelled, gathering image posts and video posts in separate lists. The
 * combined count is stored as a record. Separate image and video download jobs are queued, and a
 * chat notice is sent when images were found. Errors are collected during the run and rethrown at
 * the end so Hangfire marks the run failed.
 */
using Hangfire;
using Hangfire.Console;
using Hangfire.Server;
using Microsoft.Extensions.Options;
using NET.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Twitter.Helper;
using Twitter.Helper.Enums;
using Twitter.Helper.Extensions;
using Twitter.Helper.Models;
using Twitter.Helper.Options;
using Twitter.Job.Extensions;
using Twitter.Job.Parameters;

namespace Twitter.Job.Jobs
{
    /// <summary>
    /// The job holds no state between runs. Every list, counter and error queue is local to one
    /// call, while the injected helpers carry the browser session and timeline position.
    /// </summary>
    internal class TwitterMediaJob : ITwitterMediaJob
    {
        /// <summary>
        /// Supplies the notify webhook, which every run requires, and the login name, which is only
        /// logged.
        /// </summary>
        private readonly IOptions<TwitterOption> _options;
        private readonly ITwitterHelper _twitterHelper;
        private readonly ITwitterNotifyHelper _twitterNotifyHelper;
        private readonly ITwitterRecordHelper _twitterRecordHelper;

        public TwitterMediaJob(IOptions<TwitterOption> options, ITwitterHelper twitterHelper, ITwitterNotifyHelper twitterNotifyHelper, ITwitterRecordHelper twitterRecordHelper)
        {
            _options = options;
            _twitterHelper = twitterHelper;
            _twitterNotifyHelper = twitterNotifyHelper;
            _twitterRecordHelper = twitterRecordHelper;
        }

        /// <summary>
        /// Reads community media for parameter.CommunityId and queues downloads for what it finds.
        /// A run with no new images and nothing reported as already downloaded still queues any
        /// videos, but fails at the end.
        /// </summary>
        public async Task CommunityMediaAsync(PerformContext context, TwitterCommunityMediaParameter parameter, CancellationToken cancellationToken = default)
        {
            // Captured once, before scraping starts, so the image and video download jobs from
            // this run share the same timestamp.
            var downloadTime = DateTimeOffset.Now;
            var exceptionQueue = new Queue<Exception>();

            if (string.IsNullOrWhiteSpace(parameter.CommunityId))
            {
                context.WriteLine("# 社群編號為空，刪除任務");
                // Deleting the job, instead of throwing, keeps Hangfire from retrying input that
                // can never succeed.
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            if (string.IsNullOrWhiteSpace(_options.Value.SynologyChatWebhook))
            {
                context.WriteLine("# 通知用的 Webhook 為空，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            context.WriteLine("# 使用者: {0}", _options.Value.LoginName);
            context.WriteLine("# 連結: https://x.com/i/communities/{0}", parameter.CommunityId);

            // The session must exist before any timeline call below, since those calls read
            // through the logged-in helper.
            await _twitterHelper.LoginAsync(true);

            // skipCount is the number of items the helper reports as already downloaded; these are
            // counted but not returned in media.
            var (skipCount, media) = await _twitterHelper.GetCommunityMediaAsync(parameter.CommunityId, cancellationToken);
            var mediaList = media?.ToList() ?? new List<TwitterPostModel>();
            // Video posts come from a separate helper call after each page load, so they are kept
            // apart from image posts and later sent to a different download method.
            var mediaVideoList = await _twitterHelper.GetPostVideoAsync(parameter.CommunityId, cancellationToken).ToListAsync();
            var mediaSkipCount = skipCount;

            context.WriteLine("# 讀取: {0} 張，已下載: {1}，貼文率: {2}", media?.Count(), skipCount, _twitterHelper.GetPostPercentText());

            // The stop condition depends on helper state. TimelineEnd is expected to flip after a
            // scroll finds nothing more, or, when TimelineEndByHistory is set, presumably once
            // already-recorded posts are reached.
            while (!_twitterHelper.TimelineEnd && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    (skipCount, media) = await _twitterHelper.ScrollCommunityMediaAsync(parameter.TimelineEndByHistory, cancellationToken);
                    mediaList.AddRange(media ?? Array.Empty<TwitterPostModel>());
                    mediaVideoList.AddRange(await _twitterHelper.GetPostVideoAsync(parameter.CommunityId, cancellationToken));
                    mediaSkipCount += skipCount;

                    context.WriteLine("# 讀取: {0} 張，已下載: {1}，累計 {2} 張，貼文率: {3}", media?.Count(), skipCount, mediaList.Count, _twitterHelper.GetPostPercentText());
                }
                catch (Exception ex)
                {
                    // A failed scroll ends the loop, but the items gathered so far are still
                    // recorded and queued below. The error is reported only at the end.
                    exceptionQueue.Enqueue(ex);
                    break;
                }
            }

            // Count adds images and videos. For example, 30 image posts and 5 video posts store
            // 35.
            await _twitterRecordHelper.InsertAsync(new TwitterRecordModel
            {
                User = parameter.CommunityId,
                Count = mediaList.Count + mediaVideoList.Count,
                Type = PostType.Media
            }, cancellationToken);

            if (mediaList.Count > 0)
            {
                // Passing null for PerformContext is the Hangfire convention; the server supplies
                // the real context when the queued job executes.
                BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadImageAsync(null, new TwitterDownloadParameter
                {
                    User = parameter.CommunityId,
                    Posts = mediaList,
                    DownloadTime = downloadTime
                }, cancellationToken));

                await _twitterNotifyHelper.SendReadCommunityAsync(parameter.CommunityId, mediaList.Count, cancellationToken);
            }
            else if (mediaSkipCount == 0)
            {
                exceptionQueue.Enqueue(new Exception("沒有新的媒體，也沒有已下載的圖片"));
            }

            if (mediaVideoList.Count > 0)
            {
                BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadVideoAsync(null, new TwitterDownloadParameter
                {
                    User = parameter.CommunityId,
                    Posts = mediaVideoList,
                    DownloadTime = downloadTime
                }, cancellationToken));
            }

            // Throwing here comes after all records and download jobs are queued, so a failed run
            // still keeps its partial results.
            if (exceptionQueue.Count > 0)
            {
                while (exceptionQueue.Count > 0)
                {
                    context.WriteLine("# 錯誤: {0}", exceptionQueue.Dequeue().Message);
                }

                throw new Exception("讀取媒體的過程中發生錯誤");
            }
        }

        /// <summary>
        /// Downloads a user's media timeline. When Directory or UserName is missing, this run only
        /// resolves the stored record for parameter.User into a full parameter set, queues a fresh
        /// MediaAsync with it and returns.
        /// </summary>
        public async Task MediaAsync(PerformContext context, TwitterMediaParameter parameter, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(parameter.Directory) || string.IsNullOrWhiteSpace(parameter.UserName))
            {
                if (string.IsNullOrWhiteSpace(parameter.User))
                {
                    throw new Exception("發布者為空");
                }

                var update = await _twitterRecordHelper.GetUpdateAsync(parameter.User, cancellationToken);
                var twitterMediaParameter = update.Map<TwitterRecordUpdateModel, TwitterMediaParameter>();
                // Forcing TimelineEndByHistory off makes the re-queued run scroll to the real end
                // of the timeline rather than stopping at earlier history.
                twitterMediaParameter.TimelineEndByHistory = false;

                BackgroundJob.Enqueue<ITwitterMediaJob>(job => job.MediaAsync(null, twitterMediaParameter, cancellationToken));
                return;
            }

            var downloadTime = DateTimeOffset.Now;
            var exceptionQueue = new Queue<Exception>();

            if (string.IsNullOrWhiteSpace(parameter.UserName))
            {
                context.WriteLine("# 發布者為空，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            if (string.IsNullOrWhiteSpace(_options.Value.SynologyChatWebhook))
            {
                context.WriteLine("# 通知用的 Webhook 為空，刪除任務");
                BackgroundJob.Delete(context?.BackgroundJob.Id);
                return;
            }

            context.WriteLine("# 使用者: {0}", _options.Value.LoginName);
            context.WriteLine("# 連結: https://x.com/{0}/media", parameter.UserName);

            await _twitterHelper.LoginAsync(true);

            // maxMedia is the helper's estimate of the user's total media and is used only for
            // logging width.
            var (maxMedia, skipCount, media) = await _twitterHelper.GetMediaAsync(parameter.UserName, cancellationToken);
            var mediaList = media?.ToList() ?? new List<TwitterPostModel>();
            // The width is the digit count of the estimate. For example, maxMedia 1234 gives 4, so
            // a page count of 7 is logged as 0007.
            var mediaLength = Convert.ToString(maxMedia).Length;
            var mediaVideoList = await _twitterHelper.GetPostVideoAsync(parameter.UserName, cancellationToken).ToListAsync();
            var mediaSkipCount = skipCount;

            context.WriteLine("# 預估: {0} 張", maxMedia);
            context.WriteLine("# 讀取: {0} 張，已下載: {1}，貼文率: {2}",
                media?.Count().ToString().PadLeft(mediaLength, '0'),
                skipCount.ToString().PadLeft(mediaLength, '0'),
                _twitterHelper.GetPostPercentText());

            while (!_twitterHelper.TimelineEnd && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    (skipCount, media) = await _twitterHelper.ScrollMediaAsync(parameter.TimelineEndByHistory, cancellationToken);
                    mediaList.AddRange(media ?? Array.Empty<TwitterPostModel>());
                    mediaVideoList.AddRange(await _twitterHelper.GetPostVideoAsync(parameter.UserName, cancellationToken));
                    mediaSkipCount += skipCount;

                    context.WriteLine("# 讀取: {0} 張，已下載: {1}，累計 {2} 張，貼文率: {3}",
                        media?.Count().ToString().PadLeft(mediaLength, '0'),
                        skipCount.ToString().PadLeft(mediaLength, '0'),
                        mediaList.Count.ToString().PadLeft(mediaLength, '0'),
                        _twitterHelper.GetPostPercentText());
                }
                catch (Exception ex)
                {
                    exceptionQueue.Enqueue(ex);
                    break;
                }
            }

            // The record is keyed by UserName, so the MediaAsync path that looks up parameter.User
            // can later rebuild parameters from it.
            await _twitterRecordHelper.InsertAsync(new TwitterRecordModel
            {
                User = parameter.UserName,
                Count = mediaList.Count + mediaVideoList.Count,
                Type = PostType.Media
            }, cancellationToken);

            if (mediaList.Count > 0)
            {
                BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadImageAsync(null, new TwitterDownloadParameter
                {
                    User = parameter.UserName,
                    Posts = mediaList,
                    DownloadTime = downloadTime
                }, cancellationToken));

                // The notice reports only the image count; videos found in this run are not
                // included in it.
                await _twitterNotifyHelper.SendReadMediaAsync(parameter.UserName, mediaList.Count, cancellationToken);
            }
            else if (mediaSkipCount == 0)
            {
                exceptionQueue.Enqueue(new Exception("沒有新的媒體，也沒有已下載的圖片"));
            }

            if (mediaVideoList.Count > 0)
            {
                BackgroundJob.Enqueue<ITwitterDownloadJob>(job => job.DownloadVideoAsync(null, new TwitterDownloadParameter
                {
                    User = parameter.UserName,
                    Posts = mediaVideoList,
                    DownloadTime = downloadTime
                }, cancellationToken));
            }

            // All collected messages are written to the console before the single generic
            // exception is thrown, because that exception carries none of their details.
            if (exceptionQueue.Count > 0)
            {
                while (exceptionQueue.Count > 0)
                {
                    context.WriteLine("# 錯誤: {0}", exceptionQueue.Dequeue().Message);
                }

                throw new Exception("讀取媒體的過程中發生錯誤");
            }
        }
    }
}
