using System.Collections.Generic;
using System.IO;
using System.Linq;
using Twitter.Helper.Enums;
using Twitter.Helper.Models;
using Twitter.Helper.Options;

namespace Twitter.Job.Parameters
{
    /// <summary>
    /// 用來更新發布者Job啟動用的參數
    /// </summary>
    public class TwitterUpdateParameter
    {
        /// <summary>
        /// 發布者
        /// </summary>
        public IEnumerable<string> Users { get; set; } = [];

        /// <summary>
        /// 來源
        /// </summary>
        public TwitterChannel Channel { get; set; }

        /// <summary>
        /// 使用者或社群的編號
        /// </summary>
        public IEnumerable<string> Ids { get; set; } = [];

        /// <summary>
        /// 媒體的篩選
        /// </summary>
        public IEnumerable<TwitterMediaModel> Medias { get; set; }

        /// <summary>
        /// 貼文的參數
        /// </summary>
        public IEnumerable<TwitterPostParameter> Posts { get; set; }

        /// <summary>
        /// 如果是更新，是否執行到歷史記錄結束
        /// </summary>
        public bool TimelineEndByHistory { get; set; }

        /// <summary>
        /// 除錯模式
        /// </summary>
        public bool DebugMode { get; set; }

        /// <summary>
        /// 重覆錯誤時暫停匯入作業
        /// </summary>
        public bool Recaptcha { get; set; }

        /// <inheritdoc />
        public override string ToString() =>
            $"{Users.Count()} 個貼文與媒體";

        /// <summary>
        /// 轉換
        /// </summary>
        /// <param name="downloadFolder">下載資料夾</param>
        public static implicit operator TwitterUpdateParameter(string downloadFolder) =>
            new() { Users = Directory.CreateDirectory(downloadFolder).GetDirectories().Select(directory => directory.Name).ToArray() };

        /// <summary>
        /// 轉換
        /// </summary>
        /// <param name="twitterOption">設定選項</param>
        public static implicit operator TwitterUpdateParameter(TwitterOption twitterOption) =>
            new() { Users = Directory.CreateDirectory(twitterOption.DownloadFolder).GetDirectories().Select(directory => directory.Name).ToArray() };
    }
}
