using System.Collections.Generic;
using System.IO;
using System.Linq;
using Twitter.Helper.Options;

namespace Twitter.Job.Parameters
{
    /// <summary>
    /// 用來更新社群Job啟動用的參數
    /// </summary>
    public class TwitterUpdateCommunityParameter
    {
        /// <summary>
        /// 社群
        /// </summary>
        public IEnumerable<string> Communities { get; set; } = [];

        /// <summary>
        /// 社群編號
        /// </summary>
        public string CommunityId { get; set; }

        /// <inheritdoc />
        public override string ToString() =>
            $"{Communities.Count()} 個貼文與媒體";

        /// <summary>
        /// 轉換
        /// </summary>
        /// <param name="downloadCommunityFolder">下載資料夾</param>
        public static implicit operator TwitterUpdateCommunityParameter(string downloadCommunityFolder) =>
            new() { Communities = Directory.CreateDirectory(downloadCommunityFolder).GetDirectories().Select(directory => directory.Name).ToArray() };

        /// <summary>
        /// 轉換
        /// </summary>
        /// <param name="twitterOption">設定選項</param>
        public static implicit operator TwitterUpdateCommunityParameter(TwitterOption twitterOption) =>
            new() { Communities = Directory.CreateDirectory(twitterOption.DownloadCommunityFolder).GetDirectories().Select(directory => directory.Name).ToArray() };
    }
}
