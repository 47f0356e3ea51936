/*
 * Converts a download folder path into a community-channel redo parameter whose ids are the names
 * of the folder's immediate subfolders.
 */
using System.IO;
using System.Linq;
using Twitter.Helper.Enums;

namespace Twitter.Job.Parameters;

public class TwitterRedoCommunityParameter : TwitterRedoParameter
{
    public static implicit operator TwitterRedoCommunityParameter(string downloadFolder)
    {
        return new TwitterRedoCommunityParameter
        {
            Channel = TwitterChannel.Community,
            Ids = Directory.CreateDirectory(downloadFolder).GetDirectories().Select(directory => directory.Name).ToArray()
        };
    }

    public override string ToString()
    {
        return $"{Ids.Count()} 個貼文與媒體";
    }
}
