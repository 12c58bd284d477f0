namespace ZalreDor.Library;

/// <summary>
/// Applies the folders removed from the library (TrackRepository.GetExcludedFoldersAsync) to a
/// file list.
/// </summary>
public static class FolderExclusions
{
    /// <summary>
    /// True when the file lies in one of the normalised folders or below it, matched the same way
    /// the repository matches a folder removal.
    /// </summary>
    public static bool IsExcluded(string filePath, IEnumerable<string> normalizedFolders) =>
        normalizedFolders.Any(folder => TrackRepository.IsFileInFolder(filePath, folder));
}
