/*
 * Converts a download folder path into a user-channel update parameter, taking the names of the
 * folder's immediate subfolders as ids.
 */
using System.IO;
using System.Linq;
using Twitter.Helper.Enums;

namespace Twitter.Job.Parameters;

public class TwitterUpdateUserParameter : TwitterUpdateParameter
{
    public static implicit operator TwitterUpdateUserParameter(string downloadFolder)
    {
        return new TwitterUpdateUserParameter
        {
            Channel = TwitterChannel.User,
            Ids = Directory.CreateDirectory(downloadFolder).GetDirectories().Select(directory => directory.Name).ToArray()
        };
    }

    public override string ToString()
    {
        return $"{Ids.Count()} 個貼文與媒體";
    }
}
