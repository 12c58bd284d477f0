using ZalreDor.Core.Models;

namespace ZalreDor.Analysis;

public static partial class OriginalMp3TagWriter
{
    /// <summary>
    /// Runs the writer's checks without saving: true when writing would change the MP3. A file
    /// the writer would skip (not MPEG, unsafe tag, unreadable) counts as unchanged.
    /// </summary>
    internal static bool WouldChange(TrackMetadata track, CancellationToken cancellationToken)
    {
        if (!Path.GetExtension(track.FilePath).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            return WriteIfNeededCore(track, cancellationToken, save: false).Changed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks that an ID3v2 tag at the start of the file is sound before TagLib rewrites it:
    /// known version, defined flags, synchsafe sizes, a tag that ends inside the file and frames
    /// that each end inside the tag. A file without an ID3v2 tag is safe.
    /// </summary>
    private static bool HasStructurallySafeId3v2Tag(string filePath, CancellationToken cancellationToken, out string? error)
    {
        error = null;
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var header = new byte[10];
        if (stream.Read(header, 0, 10) < 10 || header[0] != (byte)'I' || header[1] != (byte)'D' || header[2] != (byte)'3')
        {
            return true;
        }

        var version = header[3];
        var flags = header[5];
        // v2.2 defines two flag bits, v2.3 three and v2.4 four; any other bit is undefined.
        byte definedFlags = version switch { 2 => 0xC0, 3 => 0xE0, _ => 0xF0 };
        if (version is < 2 or > 4 || header[4] == 0xFF)
        {
            error = $"Unbekannte ID3v2-Version 2.{version}.{header[4]}.";
            return false;
        }

        if ((flags & ~definedFlags) != 0 || (version == 2 && (flags & 0x40) != 0))
        {
            error = "Der ID3v2-Kopf enthält undefinierte Flags.";
            return false;
        }

        if (!TryReadSynchsafe(header, 6, out var tagSize))
        {
            error = "Die Größenangabe des ID3v2-Tags ist nicht synchsafe.";
            return false;
        }

        var footerSize = (flags & 0x10) != 0 ? 10 : 0;
        if (10L + tagSize + footerSize > stream.Length)
        {
            error = "Das ID3v2-Tag ist länger als die Datei.";
            return false;
        }

        var tag = new byte[tagSize + footerSize];
        stream.ReadExactly(tag);
        cancellationToken.ThrowIfCancellationRequested();
        if (footerSize > 0 && (tag[tagSize] != (byte)'3' || tag[tagSize + 1] != (byte)'D' || tag[tagSize + 2] != (byte)'I'))
        {
            error = "Die ID3v2-Fußzeile fehlt.";
            return false;
        }

        // With tag-wide unsynchronisation (v2.2/v2.3) the stored frame sizes do not match the raw
        // bytes, so the frames are not walked.
        if (version < 4 && (flags & 0x80) != 0)
        {
            return true;
        }

        var position = 0;
        if ((flags & 0x40) != 0)
        {
            // The extended header size excludes its own 4 bytes in v2.3 and includes them in v2.4.
            var extendedSize = version == 3
                ? (tagSize >= 4 ? (tag[0] << 24) | (tag[1] << 16) | (tag[2] << 8) | tag[3] : -1) + 4
                : TryReadSynchsafe(tag, 0, out var size) ? size : -1;
            if (extendedSize < 4 || extendedSize > tagSize)
            {
                error = "Der erweiterte ID3v2-Kopf ist beschädigt.";
                return false;
            }

            position = extendedSize;
        }

        var frameHeaderSize = version == 2 ? 6 : 10;
        var idLength = version == 2 ? 3 : 4;
        while (position + frameHeaderSize <= tagSize && tag[position] != 0)
        {
            var id = tag.AsSpan(position, idLength);
            foreach (var character in id)
            {
                if (character is not (>= (byte)'A' and <= (byte)'Z' or >= (byte)'0' and <= (byte)'9'))
                {
                    error = $"Ungültige ID3v2-Frame-Kennung an Position {10 + position}.";
                    return false;
                }
            }

            int frameSize;
            if (version == 2)
            {
                frameSize = (tag[position + 3] << 16) | (tag[position + 4] << 8) | tag[position + 5];
            }
            else if (version == 3)
            {
                frameSize = (int)Math.Min(int.MaxValue, ((uint)tag[position + 4] << 24) | ((uint)tag[position + 5] << 16) | ((uint)tag[position + 6] << 8) | tag[position + 7]);
            }
            else if (!TryReadSynchsafe(tag, position + 4, out frameSize))
            {
                error = $"Die Größe des Frames {System.Text.Encoding.ASCII.GetString(id)} ist nicht synchsafe.";
                return false;
            }

            if ((long)position + frameHeaderSize + frameSize > tagSize)
            {
                error = $"Der Frame {System.Text.Encoding.ASCII.GetString(id)} reicht über das Ende des ID3v2-Tags hinaus.";
                return false;
            }

            position += frameHeaderSize + frameSize;
        }

        // Whatever follows the last frame must be padding; anything else is a cut-short frame header.
        if (position < tagSize && tag[position] != 0)
        {
            error = "Das ID3v2-Tag endet mitten in einem Frame-Kopf.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads a 28-bit synchsafe integer; false when a byte has its top bit set.
    /// </summary>
    private static bool TryReadSynchsafe(byte[] data, int offset, out int value)
    {
        value = 0;
        if (offset + 4 > data.Length)
        {
            return false;
        }

        for (var index = offset; index < offset + 4; index++)
        {
            if (data[index] >= 0x80)
            {
                return false;
            }

            value = (value << 7) | data[index];
        }

        return true;
    }
}
