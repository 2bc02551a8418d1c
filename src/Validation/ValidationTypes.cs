using System.Text.RegularExpressions;

namespace VFXReviewWorker.Validation;

/// <summary>One named check of a rendered sequence; Status is "PASS", "FAIL", "WARN" or "SKIP".</summary>
public sealed class ValidationCheck
{
    public string CheckName { get; init; } = "";
    public string Status { get; init; } = "";
    public string? Expected { get; init; }
    public string? Actual { get; init; }
    public string? Message { get; init; }
    public object? Details { get; init; }

    public static ValidationCheck Pass(string name, string? expected, string? actual, string? message = null, object? details = null)
        => Make("PASS", name, expected, actual, message, details);

    public static ValidationCheck Fail(string name, string? expected, string? actual, string? message, object? details = null)
        => Make("FAIL", name, expected, actual, message, details);

    public static ValidationCheck Warn(string name, string? expected, string? actual, string? message, object? details = null)
        => Make("WARN", name, expected, actual, message, details);

    public static ValidationCheck Skipped(string name, string message) => Make("SKIP", name, null, null, message, null);

    private static ValidationCheck Make(string status, string name, string? expected, string? actual, string? message, object? details)
        => new() { CheckName = name, Status = status, Expected = expected, Actual = actual, Message = message, Details = details };
}

public sealed record ValidationOutcome(List<ValidationCheck> Checks, int FileCount, long TotalBytes, string? Checksum);

/// <summary>Where the render's start timecode is checked against: Kind is "manifest", "derived" or "api".</summary>
public sealed record TimecodeReference(string Kind, string? PlatePath, Timecode PlateTimecode, int PlateFirstFrame, int HandleFrames);

/// <summary>
/// An aerender output pattern such as <c>sh010_cmp_v003.[#####].exr</c>: the text before the frame
/// token, the frame digits, and the text after it.
/// </summary>
public sealed partial class SequencePattern
{
    public string Prefix { get; private init; } = "";
    public string Extension { get; private init; } = "";
    private string _pattern = "";

    public static SequencePattern FromOutputPattern(string outputPattern)
    {
        var open = outputPattern.IndexOf('[');
        var close = open < 0 ? -1 : outputPattern.IndexOf(']', open);
        // A pattern with no frame token names a single file: all of it but the extension is prefix.
        var single = close < 0;
        return new SequencePattern
        {
            Prefix = single ? Path.GetFileNameWithoutExtension(outputPattern) : outputPattern[..open],
            Extension = single ? Path.GetExtension(outputPattern) : outputPattern[(close + 1)..],
            _pattern = outputPattern,
        };
    }

    /// <summary>The frame number between prefix and extension, any padding; null unless all digits.</summary>
    public int? FrameNumberOf(string fileName)
    {
        if (fileName.Length < Prefix.Length + Extension.Length) return null;
        var middle = fileName[Prefix.Length..^Extension.Length];
        return middle.Length > 0 && middle.All(char.IsAsciiDigit) && int.TryParse(middle, out var n) ? n : null;
    }

    public string Describe() => _pattern;

    [GeneratedRegex(@"[._](\d+)\.[^.]+$")]
    private static partial Regex TrailingFrame();

    /// <summary>The digit run just before the extension, after a '.' or '_'; null if none.</summary>
    public static int? FrameFromName(string fileName)
    {
        var m = TrailingFrame().Match(fileName);
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }
}

/// <summary>xxHash64 of files and of running digests, handed to System.IO.Hashing.</summary>
public static class XxHash64
{
    /// <summary>The file's hash as 16 lowercase hex digits.</summary>
    public static string HashFile(string path, int bufferSize)
    {
        var hasher = new System.IO.Hashing.XxHash64();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize);
        hasher.Append(fs);
        return hasher.GetCurrentHashAsUInt64().ToString("x16");
    }

    public sealed class State
    {
        private readonly System.IO.Hashing.XxHash64 _hasher;

        public State(long seed)
        {
            _hasher = new System.IO.Hashing.XxHash64(seed);
        }

        public void Update(ReadOnlySpan<byte> bytes) => _hasher.Append(bytes);

        public ulong Digest() => _hasher.GetCurrentHashAsUInt64();
    }
}
