/*
 * Byte-size utilities: DirSize walks a directory tree adding every file length, FileSize reads one
 * file's length, and FormatSize turns a byte count into a whole-number string ending in B, KB, MB
 * or GB.
 */
#region

using System.IO;

#endregion

namespace IxveTix.Helpers;

public class FileHelper
{
    /// <summary>
    /// Helper MEthod to calculate the size o a directory recursively 
    /// </summary>
    public static long DirSize(string path)
    {
        return DirSize(new DirectoryInfo(path));
    }

    public static long DirSize(DirectoryInfo d)
    {
        // A directory that does not exist counts as zero bytes instead of throwing.
        if (!d.Exists) return 0;
        long Size = 0;
        // Add file sizes.
        var fis = d.GetFiles();
        foreach (var fi in fis) Size += fi.Length;
        // Add subdirectory sizes.
        var dis = d.GetDirectories();
        // Each subdirectory's full total comes from a recursive call, so nested folders are
        // counted at every depth.
        foreach (var di in dis) Size += DirSize(di);
        return Size;
    }

    public static long FileSize(string path)
    {
        var file = new FileInfo(path);
        return file.Length;
    }

    public static string FormatSize(long size)
    {
        // Thresholds are strict and values are rounded: 1024 gives "1024B", 1536 gives 1.5 and
        // then "2KB", and 5,000,000 gives about 4.77 and then "5MB".
        if (size > 1024 * 1024 * 1024)
            return $"{Math.Round(size / (double)(1024 * 1024 * 1024))}GB";
        if (size > 1024 * 1024)
            return $"{Math.Round(size / (double)(1024 * 1024))}MB";
        if (size > 1024)
            return $"{Math.Round(size / (double)1024)}KB";
        return $"{size}B";
    }
}
