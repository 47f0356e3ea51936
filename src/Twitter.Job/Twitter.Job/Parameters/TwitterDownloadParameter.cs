using System;
using System.Collections.Generic;
using System.Linq;
using Twitter.Helper.Models;

namespace Twitter.Job.Parameters
{
    /// <summary>
    /// 用來下載媒體Job啟動用的參數
    /// </summary>
    public class TwitterDownloadParameter
    {
        /// <summary>
        /// 發布者
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// 貼文集合
        /// </summary>
        public IEnumerable<TwitterPostModel> Posts { get; set; }

        /// <summary>
        /// 下載檢查時間
        /// </summary>
        public DateTimeOffset? DownloadTime { get; set; }

        /// <summary>
        /// 媒體的篩選
        /// </summary>
        public IEnumerable<TwitterMediaModel> Medias { get; set; }

        /// <summary>
        /// 是否為社群
        /// </summary>
        public bool IsCommunity { get; set; }

        /// <inheritdoc />
        public override string ToString() =>
            $"{User}，共 {Posts?.Count()} 筆";
    }
}
