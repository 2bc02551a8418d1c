namespace VFXReviewWorker;

/// <summary>
/// Translates manifest paths (server/UNC view of the worker's own share mounts) to the local path this
/// machine uses. First matching prefix wins, case-insensitive, '/' and '\' normalized.
/// A path with no matching mapping is used as-is.
/// </summary>
public sealed class PathMapper
{
    private readonly List<(string From, string To)> _mappings;

    public PathMapper(IEnumerable<PathMapping> mappings)
    {
        // Blank From entries are dropped, because an empty prefix would match every path. List
        // order is kept, so earlier, more specific prefixes must come first.
        _mappings = mappings
            .Where(m => !string.IsNullOrWhiteSpace(m.From))
            .Select(m => (From: Normalize(m.From), To: m.To))
            .ToList();
    }

    private static string Normalize(string p) => p.Replace('\\', '/');

    /// <summary>Maps a path to the local filesystem view it names. Returns the path unchanged if unmapped.</summary>
    public string Map(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;

        var n = Normalize(path);
        foreach (var (from, to) in _mappings)
        {
            if (n.StartsWith(from, StringComparison.OrdinalIgnoreCase))
            {
                // With From "//fs/proj" and To "P:", "\\fs\proj\sh010" becomes "P:/sh010", then
                // "P:\sh010" on Windows.
                var rest = n[from.Length..];
                return (to + rest).Replace('/', Path.DirectorySeparatorChar);
            }
        }
        return path.Replace('/', Path.DirectorySeparatorChar);
    }
}
