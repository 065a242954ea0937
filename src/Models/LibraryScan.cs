using IxvoTo.Core.Audio.JalsafenMedia;
using IxvoTo.Core.Security;

namespace IxvoTo.Core.Models;

/// <summary>Lists the playable audio files under a music folder, sorted by path.</summary>
public static class LibraryScan
{
    /// <summary>
    /// Walks <paramref name="root"/> breadth-first up to <paramref name="maxDepth"/> folders deep and stops at
    /// <paramref name="maxFiles"/> files; unreadable folders are skipped and counted. Hidden entries and
    /// symlinked folders are not followed. <paramref name="accept"/> defaults to the decoders' extensions.
    /// </summary>
    public static List<string> EnumerateAudioFiles(string root, out bool truncated, out int skippedDirs,
        int maxFiles, Func<string, bool>? accept, int maxDepth)
    {
        truncated = false;
        skippedDirs = 0;
        var files = new List<string>();
        accept ??= JalsafenPcmDecoder.IsSupportedExtension;
        var start = PathSecurity.TryValidateDirectory(root);
        if (start is null)
            return files;
        var queue = new Queue<(string Dir, int Depth)>();
        queue.Enqueue((start, 0));
        while (queue.Count > 0 && !truncated)
        {
            var (dir, depth) = queue.Dequeue();
            try
            {
                foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                {
                    if (entry.Name.StartsWith('.')) continue;
                    if (entry is DirectoryInfo sub)
                    {
                        if (depth < maxDepth && sub.LinkTarget is null)
                            queue.Enqueue((sub.FullName, depth + 1));
                    }
                    else if (accept(entry.FullName))
                    {
                        files.Add(entry.FullName);
                        if (files.Count >= maxFiles) { truncated = true; break; }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                skippedDirs++;
            }
        }
        files.Sort(StringComparer.Ordinal);
        return files;
    }
}
