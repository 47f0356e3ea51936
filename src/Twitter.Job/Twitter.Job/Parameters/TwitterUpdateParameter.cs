using System.Collections.Generic;
using System.IO;
using System.Linq;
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
