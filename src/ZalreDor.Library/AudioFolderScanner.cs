/*
 * Walks a folder tree with an explicit stack, collects full paths of files whose extension is in
 * the audio set, and returns them deduplicated and sorted by current culture, ignoring case. Each
 * directory is normalized and recorded in a visited set so it is read at most once. The excluded
 * root and everything under it is skipped, as are child directories that are reparse points.
 * Before each directory, file and child entry, the scan blocks while the pause callback returns
 * true and throws if cancelled. Path errors of the kinds IsSkippablePathException accepts skip the
 * entry or folder rather than ending the scan.
 */
namespace ZalreDor.Library;

public static class AudioFolderScanner
{
    internal static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".aac", ".m4a", ".wma", ".ogg", ".aiff", ".aif"
    };

    public static IReadOnlyList<string> Scan(string folder, CancellationToken cancellationToken = default)
    {
        return Scan(folder, null, null, cancellationToken);
    }

    public static IReadOnlyList<string> Scan(
        string folder,
        string? excludedRoot,
        Func<bool>? pauseRequested = null,
        CancellationToken cancellationToken = default)
    {
        // A blank or nonexistent starting folder gives an empty result rather than an exception.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }

        var results = new List<string>();
        // Visiting order does not matter, because the results are sorted before they are returned.
        var pending = new Stack<string>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedExcludedRoot = TryNormalizeDirectory(excludedRoot);
        pending.Push(folder);

        while (pending.Count > 0)
        {
            WaitWhilePaused(pauseRequested, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var currentFolder = pending.Pop();
            var currentDirectory = TryNormalizeDirectory(currentFolder);
            // Normalizing first makes "C:\Music\" and "C:\Music" the same key, so that directory
            // is listed once.
            if (currentDirectory is null || !visited.Add(currentDirectory))
            {
                continue;
            }

            // Children are filtered before they are pushed, so in practice this check only catches
            // a starting folder inside the excluded root.
            if (normalizedExcludedRoot is not null && IsSameOrChildPath(currentDirectory, normalizedExcludedRoot))
            {
                continue;
            }

            IEnumerable<string> files;
            try
            {
                files = Directory.GetFiles(currentFolder, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex) when (IsSkippablePathException(ex))
            {
                continue;
            }

            foreach (var file in files)
            {
                WaitWhilePaused(pauseRequested, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (!Extensions.Contains(Path.GetExtension(file)))
                {
                    continue;
                }

                try
                {
                    var fullPath = Path.GetFullPath(file);
                    if (File.Exists(fullPath))
                    {
                        results.Add(fullPath);
                    }
                }
                catch (Exception ex) when (IsSkippablePathException(ex))
                {
                }
            }

            IEnumerable<string> childDirectories;
            try
            {
                childDirectories = Directory.GetDirectories(currentFolder, "*", SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex) when (IsSkippablePathException(ex))
            {
                // If subdirectories cannot be listed, audio files already taken from this folder
                // are kept and only the descent stops.
                continue;
            }

            foreach (var childDirectory in childDirectories)
            {
                WaitWhilePaused(pauseRequested, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var normalizedChildDirectory = TryNormalizeDirectory(childDirectory);
                    if (normalizedChildDirectory is null ||
                        (normalizedExcludedRoot is not null && IsSameOrChildPath(normalizedChildDirectory, normalizedExcludedRoot)))
                    {
                        continue;
                    }

                    var attributes = File.GetAttributes(childDirectory);
                    // Symbolic links and junctions are not followed, so links cannot lead the walk
                    // into cycles or out of the tree.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    pending.Push(childDirectory);
                }
                catch (Exception ex) when (IsSkippablePathException(ex))
                {
                }
            }
        }

        // Distinct ignores case, so two paths that differ only in letter case count as one result.
        return results
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private static void WaitWhilePaused(Func<bool>? pauseRequested, CancellationToken cancellationToken)
    {
        // Polls every 100 ms on the calling thread, checking cancellation on each pass so that a
        // paused scan can still be cancelled.
        while (pauseRequested?.Invoke() == true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Thread.Sleep(100);
        }
    }

    private static string? TryNormalizeDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex) when (IsSkippablePathException(ex))
        {
            return null;
        }
    }

    private static bool IsSameOrChildPath(string candidate, string root)
    {
        if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The added separator prevents false prefix matches: with root "C:\Music", "C:\Music2" is
        // not a child but "C:\Music\Rock" is.
        var rootWithSeparator = root + Path.DirectorySeparatorChar;
        return candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSkippablePathException(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or NotSupportedException or ArgumentException;
}
