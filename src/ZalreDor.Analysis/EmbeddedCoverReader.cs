/*
 * Returns the bytes of the first picture embedded in an audio file's tags, or null on a blank
 * path, missing file, absent or empty picture, or any read error.
 */
namespace ZalreDor.Analysis;

public static class EmbeddedCoverReader
{
    public static byte[]? TryRead(string? audioFilePath)
    {
        if (string.IsNullOrWhiteSpace(audioFilePath) || !File.Exists(audioFilePath))
        {
            return null;
        }

        try
        {
            using var file = TagLib.File.Create(audioFilePath);
            // FirstOrDefault takes whichever picture is listed first, whatever its picture type.
            var picture = file.Tag.Pictures.FirstOrDefault();
            if (picture?.Data is null || picture.Data.Count == 0)
            {
                return null;
            }

            return picture.Data.Data.ToArray();
        }
        catch
        {
            return null;
        }
    }
}
