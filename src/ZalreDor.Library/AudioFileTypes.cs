namespace ZalreDor.Library;

/// <summary>
/// The folder scanner's list of audio extensions and the repository's path normalisation, for
/// callers that enumerate files themselves.
/// </summary>
public static class AudioFileTypes
{
    /// <summary>
    /// True when the file extension is one the folder scanner accepts; case is ignored.
    /// </summary>
    public static bool IsSupported(string path) => AudioFolderScanner.Extensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Full path without trailing separators, the form the repository compares paths in; a path
    /// that cannot be normalised is returned unchanged.
    /// </summary>
    public static string NormalizePath(string path) => TrackRepository.TryNormalizeDirectory(path) ?? path;
}
