/*
 * Parameter for a post download job, extending the update record model with a publisher, a history
 * flag and a run-time limit; the second constructor builds it from an update parameter.
 */
using System;
using System.Linq;
using Twitter.Helper.Models;

namespace Twitter.Job.Parameters
{
    /// <summary>
    /// 用來下載貼文Job啟動用的參數
    /// </summary>
    public class TwitterPostParameter : TwitterRecordUpdateModel
    {
        /// <summary>
        /// 初始化參數
        /// </summary>
        public TwitterPostParameter()
        {
        }

        /// <summary>
        /// 以更新的參數初始化
        /// </summary>
        /// <param name="parameter">更新的參數</param>
        public TwitterPostParameter(TwitterUpdateParameter parameter)
        {
            // User comes from the first post parameter in the update and stays null when Posts is
            // null or empty.
            User = parameter.Posts?.FirstOrDefault()?.User;
            // Replaces the property's default of true with the update's flag.
            TimelineEndByHistory = parameter.TimelineEndByHistory;
        }

        /// <inheritdoc />
        public override string ToString() =>
            $"{UserName}，已下載：{Count}，已記錄：{Record}，最後更新：{LastDate}，{(TimelineEndByHistory ? "再次讀取" : "初次讀取")}";

        /// <summary>
        /// 發布者
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// 如果是更新，是否執行到歷史記錄結束
        /// </summary>
        public bool TimelineEndByHistory { get; set; } = true;

        /// <summary>
        /// 工作最大運行時間
        /// </summary>
        public TimeSpan WorkDurationLimit { get; set; } = TimeSpan.FromHours(1);
    }
}
