/*
 * Reads only the header block of an OpenEXR file and turns selected attributes into a read-only
 * summary: image sizes, channels, compression, timecode, frame rate and tiling. Read loads at most
 * the first 256 KB and walks the attribute list. Each attribute is a NUL-terminated name, a
 * NUL-terminated type, a 32-bit size and then that many value bytes. Known names are decoded into
 * locals, and every name is recorded in order. TryRead wraps Read for callers that prefer null to
 * exceptions, and the derived properties summarise the parsed values.
 */
namespace VFXReviewWorker;

/// <summary>A single channel as declared in an EXR part header. <see cref="PixelType"/>: 0 = uint, 1 = half, 2 = float.</summary>
public readonly record struct ExrChannel(string Name, int PixelType)
{
    /// <summary>
    /// Unknown pixel type codes are shown with their raw number instead of failing.
    /// </summary>
    public string TypeName => PixelType switch
    {
        0 => "uint",
        1 => "half",
        2 => "float",
        _ => $"type {PixelType}"
    };
}

/// <summary>
/// Reads the metadata header of an OpenEXR file without touching pixel data.
/// </summary>
public sealed class ExrHeader
{
    /// <summary>The OpenEXR magic number.</summary>
    public const uint Magic = 20000630;

    /// <summary>The header never exceeds a few KB even with many channels; 256 KB is more than enough.</summary>
    private const int MaxHeaderBytes = 256 * 1024;

    /// <summary>Parses only the header - pixel data stays untouched on disk.</summary>
    public static ExrHeader Read(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The buffer is the file length clamped to between 1 KB and 256 KB, so a 500-byte file
        // gets 1024 bytes and a 10 MB file gets 256 KB; parsing is then bounded by the count
        // actually read.
        var buf = new byte[Math.Min(MaxHeaderBytes, (int)Math.Max(1024, Math.Min(fs.Length, MaxHeaderBytes)))];
        var read = fs.Read(buf, 0, buf.Length);
        // Sixteen bytes is the smallest input accepted before the magic and version words are
        // checked.
        if (read < 16) throw new InvalidDataException("File is too small to be an EXR");
        var span = new ReadOnlySpan<byte>(buf, 0, read);

        if (BitConverter.ToUInt32(span[..4]) != Magic) throw new InvalidDataException("Not an EXR (bad magic number)");
        var version = BitConverter.ToInt32(span.Slice(4, 4));
        var pos = 8;

        var attrNames = new List<string>();
        var channels = new List<ExrChannel>();
        int dw = 0, dh = 0, ow = 0, oh = 0;
        byte? compression = null;
        Timecode? timecode = null;
        string? timecodeString = null;
        double? fps = null;
        bool hasChroma = false;

        // A header that does not fit in the bytes read fails the truncation checks below instead
        // of being partly returned.
        while (pos < read)
        {
            var name = ReadCString(span, ref pos);
            if (name.Length == 0) break;                      // empty name terminates the attribute list
            var type = ReadCString(span, ref pos);
            if (pos + 4 > read) throw new InvalidDataException("Truncated EXR header (attribute size)");
            var size = BitConverter.ToInt32(span.Slice(pos, 4));
            pos += 4;
            // A negative size, or a value running past the bytes read, rejects the whole header.
            if (size < 0 || pos + size > read)
                throw new InvalidDataException($"Truncated EXR header (attribute \"{name}\")");
            var value = span.Slice(pos, size);
            attrNames.Add(name);

            switch (name)
            {
                // The value is four ints: xMin, yMin, xMax, yMax. The bounds are inclusive, so
                // 0,0,1919,1079 gives 1920 x 1080. Shorter values skip this case and leave the
                // size at 0.
                case "dataWindow" when size >= 16:
                    dw = BitConverter.ToInt32(value.Slice(8, 4)) - BitConverter.ToInt32(value.Slice(0, 4)) + 1;
                    dh = BitConverter.ToInt32(value.Slice(12, 4)) - BitConverter.ToInt32(value.Slice(4, 4)) + 1;
                    break;
                case "displayWindow" when size >= 16:
                    ow = BitConverter.ToInt32(value.Slice(8, 4)) - BitConverter.ToInt32(value.Slice(0, 4)) + 1;
                    oh = BitConverter.ToInt32(value.Slice(12, 4)) - BitConverter.ToInt32(value.Slice(4, 4)) + 1;
                    break;
                // Only the first byte is kept; see CompressionCode for its meaning.
                case "compression" when size >= 1:
                    compression = value[0];
                    break;
                case "timeCode" when size >= 8:
                    // The first word packs the time and flags, and the second word is passed as
                    // user data.
                    timecode = global::VFXReviewWorker.Timecode.FromPacked(BitConverter.ToUInt32(value.Slice(0, 4)), BitConverter.ToUInt32(value.Slice(4, 4)));
                    break;
                case "timeCodeString":
                    // Trailing NUL padding is removed from the stored string.
                    timecodeString = System.Text.Encoding.ASCII.GetString(value).TrimEnd('\0');
                    break;
                // Numerator is signed and denominator unsigned, so 24000/1001 gives about 23.976;
                // a zero denominator leaves the rate null.
                case "framesPerSecond" when size >= 8:
                    var num = BitConverter.ToInt32(value.Slice(0, 4));
                    var den = BitConverter.ToUInt32(value.Slice(4, 4));
                    if (den != 0) fps = (double)num / den;
                    break;
                // Only the presence of this attribute is recorded; its values are not read.
                case "chromaticities":
                    hasChroma = true;
                    break;
                case "channels":
                    channels.AddRange(ReadChannels(value));
                    break;
            }
            // Every attribute, handled or not, is skipped by its declared size, so unknown types
            // never desync the walk.
            pos += size;
        }

        // IsTiled comes from version bit 0x200.
        return new ExrHeader
        {
            DataWidth = dw, DataHeight = dh, DisplayWidth = ow, DisplayHeight = oh,
            Channels = channels, CompressionCode = compression, Timecode = timecode, TimecodeString = timecodeString,
            FramesPerSecond = fps, HasChromaticities = hasChroma,
            IsTiled = (version & 0x200) != 0,
            AttributeNames = attrNames
        };
    }

    /// <summary>Convenience wrapper used during import: a missing/unreadable header yields null instead of throwing.</summary>
    public static ExrHeader? TryRead(string path)
    {
        // Any failure, such as I/O errors, bad magic or truncation, becomes null, so callers
        // cannot tell the reasons apart.
        try { return Read(path); } catch { return null; }
    }

    public int DataWidth { get; private init; }
    public int DataHeight { get; private init; }
    public int DisplayWidth { get; private init; }
    public int DisplayHeight { get; private init; }
    public IReadOnlyList<ExrChannel> Channels { get; private init; } = Array.Empty<ExrChannel>();
    /// <summary>0 = none, 1 = RLE, 2 = ZIPS, 3 = ZIP, 4 = PIZ, 5 = PXR24, 6 = B44, 7 = B44A, 8 = DWAA, 9 = DWAB.</summary>
    public byte? CompressionCode { get; private init; }
    public Timecode? Timecode { get; private init; }
    public string? TimecodeString { get; private init; }
    public double? FramesPerSecond { get; private init; }
    public bool HasChromaticities { get; private init; }
    public bool IsTiled { get; private init; }
    public IReadOnlyList<string> AttributeNames { get; private init; } = Array.Empty<string>();

    /// <summary>
    /// The match is exact and case-sensitive, so a layered name such as "beauty.A" does not count
    /// as alpha.
    /// </summary>
    public bool HasAlpha => Channels.Any(c => c.Name.Equals("A", StringComparison.Ordinal));

    /// <summary>"float" if any channel is float, else "half" if any channel is half, else "uint" - or null if there are no channels.</summary>
    public string? BitDepth
    {
        get
        {
            // The widest type wins: one float channel among halves makes the result "float".
            if (Channels.Count == 0) return null;
            if (Channels.Any(c => c.PixelType == 2)) return "float";
            if (Channels.Any(c => c.PixelType == 1)) return "half";
            return "uint";
        }
    }

    /// <summary>
    /// Null means no compression attribute was found.
    /// </summary>
    public string CompressionName => CompressionCode switch
    {
        0 => "none", 1 => "RLE", 2 => "ZIPS", 3 => "ZIP", 4 => "PIZ", 5 => "PXR24",
        6 => "B44", 7 => "B44A", 8 => "DWAA", 9 => "DWAB", null => "unknown", _ => $"code {CompressionCode}"
    };

    /// <summary>
    /// Each entry is a name followed by 16 bytes, and only the leading pixel type int is kept. An
    /// empty name or a short final entry ends the list without throwing.
    /// </summary>
    private static IEnumerable<ExrChannel> ReadChannels(ReadOnlySpan<byte> data)
    {
        var list = new List<ExrChannel>();
        var pos = 0;
        while (pos < data.Length)
        {
            var name = ReadCString(data, ref pos);
            if (name.Length == 0 || pos + 16 > data.Length) break;
            var pixelType = BitConverter.ToInt32(data.Slice(pos, 4));
            pos += 16;                                         // pixelType + pLinear + reserved + xSampling + ySampling
            list.Add(new ExrChannel(name, pixelType));
        }
        return list;
    }

    /// <summary>
    /// On return, pos points one past the terminating NUL, which is where the next field starts.
    /// </summary>
    private static string ReadCString(ReadOnlySpan<byte> span, ref int pos)
    {
        var start = pos;
        while (pos < span.Length && span[pos] != 0) pos++;
        var s = System.Text.Encoding.ASCII.GetString(span.Slice(start, pos - start));
        pos++;                                                 // skip the null terminator
        return s;
    }
}
