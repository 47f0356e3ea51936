/*
 * Converts a download folder path into a user-channel redo parameter whose ids are the names of
 * the folder's immediate subfolders.
 */
using System.IO;
using System.Linq;
using Twitter.Helper.Enums;

namespace Twitter.Job.Parameters;

public class TwitterRedoUserParameter : TwitterRedoParameter
{
    public static implicit operator TwitterRedoUserParameter(string downloadFolder)
    {
        return new TwitterRedoUserParameter
        {
            Channel = TwitterChannel.User,
            Ids = Directory.CreateDirectory(downloadFolder).GetDirectories().Select(directory => directory.Name).ToArray()
        };
    }

    public override string ToString()
    {
        // The count is the number of subfolder names, so subfolders a and b give 2, followed by
        // the fixed label.
        return $"{Ids.Count()} 個貼文與媒體";
    }
}
