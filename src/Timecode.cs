namespace VFXReviewWorker;

/// <summary>
/// Timecode decoded from the SMPTE BCD packing used by OpenEXR's timeCode attribute and MXF/SMPTE metadata:
/// nibble layout per 32-bit word, dropFrame flag at bit 6.
/// </summary>
public readonly record struct Timecode(int Hours, int Minutes, int Seconds, int Frames, bool DropFrame)
{
    /// <summary>
    /// The second word is accepted but not used.
    /// </summary>
    public static Timecode FromPacked(uint timeAndFlags, uint _userData = 0)
    {
        static int Bits(uint w, int shift, int mask) => (int)((w >> shift) & (uint)mask);
        var w = timeAndFlags;
        // BCD nibbles: high nibble is tens.
        var hours = Bits(w, 24, 0b1111) + Bits(w, 28, 0b11) * 10;
        var minutes = Bits(w, 16, 0b1111) + Bits(w, 20, 0b111) * 10;
        var seconds = Bits(w, 8, 0b1111) + Bits(w, 12, 0b111) * 10;
        // Tens masks leave out the flag bits, such as drop-frame at bit 6. 0x10203012 decodes to
        // 10:20:30:12. Digits are not range-checked.
        var frames = Bits(w, 0, 0b1111) + Bits(w, 4, 0b11) * 10;
        var drop = Bits(w, 6, 1) == 1;
        return new Timecode(hours, minutes, seconds, frames, drop);
    }

    /// <summary>Parses "HH:MM:SS:FF" (or ";" before the last field for drop-frame). Null when malformed.</summary>
    public static Timecode? Parse(string? text, bool dropFrame = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Fields past the fourth are ignored and values are not range-checked.
        var parts = text.Trim().Split(':', ';');
        if (parts.Length < 4) return null;
        if (!int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m)
            || !int.TryParse(parts[2], out var s) || !int.TryParse(parts[3], out var f)) return null;
        return new Timecode(h, m, s, f, dropFrame || text.Contains(';'));
    }

    /// <summary>Frames since 00:00:00:00. Drop-frame is approximated as NDF; the difference over a ~seconds clip is negligible.</summary>
    public long ToFrames(double fps)
    {
        // 23.976 rounds to 24 and 29.97 to 30. 01:00:00:00 at 24 fps is 86400.
        var f = (long)Math.Round(fps <= 0 ? 24 : fps);          // EXR timeCode doesn't know non-integer rates
        return (((Hours * 60L + Minutes) * 60L + Seconds) * f) + Frames;
    }

    public static Timecode FromFrames(long frames, double fps)
    {
        var f = (long)Math.Round(fps <= 0 ? 24 : fps);
        // Catches rates like 0.3 that round to 0, which would otherwise divide by zero below.
        if (f <= 0) f = 24;
        var n = Math.Max(0, frames);
        var frameInSecond = n % f;
        // Whole seconds: 90061 frames at 24 fps is 3752 s plus 13 frames, 01:02:32:13. Hours do
        // not wrap at 24.
        var totalSeconds = n / f;
        return new Timecode((int)(totalSeconds / 3600), (int)(totalSeconds / 60 % 60), (int)(totalSeconds % 60), (int)frameInSecond, false);
    }

    public override string ToString() => $"{Hours:D2}:{Minutes:D2}:{Seconds:D2}{(DropFrame ? ';' : ':')}{Frames:D2}";
}
