using System.Text.RegularExpressions;

namespace VFXReviewWorker;

/// <summary>
/// Parses aerender output: frame progress and error classification.
/// </summary>
public static partial class ProgressParser
{
    /// <summary>
    /// Only lines starting with PROGRESS: qualify; the greedy .* makes the capture the last
    /// parenthesised number on the line.
    /// </summary>
    [GeneratedRegex(@"^PROGRESS:.*\((\d+)\)", RegexOptions.Compiled)]
    private static partial Regex ProgressLine();

    /// <summary>
    /// Matches "aerender ERROR", "aerender SYNTAX ERROR" or a line beginning "ERROR:", in any case.
    /// </summary>
    [GeneratedRegex(@"aerender\s+(SYNTAX\s+)?ERROR|^ERROR:", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex ErrorLine();

    /// <summary>Frame number from a PROGRESS line, or null if the line is not one.</summary>
    public static int? ParseFrame(string line)
    {
        var m = ProgressLine().Match(line);
        // A digit run too large for int fails TryParse and yields null instead of throwing.
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : null;
    }

    /// <summary>True for aerender error lines.</summary>
    public static bool IsErrorLine(string line) => ErrorLine().IsMatch(line);

    // Errors that retrying will not fix. Generic "aerender ERROR" lines are
    // deliberately not listed: they only mean the process failed, so they
    // must not skip the retry budget.
    private static readonly string[] NonRetryablePatterns =
    {
        "missing footage",
        "layer source file missing",
        "file is missing",
        "no comp was found",
        "no composition",
        "project file could not be opened",
        "can not be opened",
        "cannot be opened",
        "the file format module could not parse the file",
        "no render settings template",
        "no output module template",
        "syntax error",
        "illegal argument",
    };

    /// <summary>True if the line matches a non-retryable error; retryable if nothing matches.</summary>
    public static bool IsNonRetryableError(string line)
    {
        // Substring match anywhere in the line, ignoring case; one hit is enough.
        foreach (var pattern in NonRetryablePatterns)
        {
            if (line.Contains(pattern, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
