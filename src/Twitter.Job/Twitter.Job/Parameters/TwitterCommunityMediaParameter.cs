using System;
using System.Collections.Generic;
using Twitter.Helper.Models;

namespace Twitter.Job.Parameters
{
    /// <summary>
    /// 用來下載媒體Job啟動用的參數
    /// </summary>
    public class TwitterCommunityMediaParameter : TwitterRecordUpdateCommunityModel
    {
        /// <summary>
        /// 如果是更新，是否執行到歷史記錄結束
        /// </summary>
        public bool TimelineEndByHistory { get; set; } = false;

        /// <summary>
        /// 發布者
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// 媒體的篩選
        /// </summary>
        public IEnumerable<TwitterMediaModel> Medias { get; set; }

        /// <summary>
        /// 工作最大運行時間
        /// </summary>
        public TimeSpan WorkDurationLimit { get; set; } = TimeSpan.FromHours(1);

        /// <inheritdoc />
        public override string ToString() =>
            $"{CommunityId}，已下載：{Count}，已記錄：{Record}，最後更新：{LastDate}，{(TimelineEndByHistory ? "再次讀取" : "初次讀取")}";
    }
}
