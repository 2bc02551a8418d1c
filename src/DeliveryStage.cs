/*
 * Builds a delivery package by copying or symlinking each manifest item's EXR frames, plus an
 * optional MOV, into a per-shot folder under the mapped package directory. It then re-lists and
 * re-hashes the placed frames and compares them with the manifest's expected checksum or the
 * source frames' digest. Items run one after another in manifest order. A failing item yields a
 * FAILED row rather than an exception, so later items still run; only cancellation escapes. After
 * all items, a CSV report is written into the package and the package's files are listed.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace VFXReviewWorker;

/// <summary>
/// One report row per manifest item: Status is "VERIFIED" or "FAILED". If the item fails before
/// placement, the paths are null and the counts are zero. Count, bytes and checksum cover only the
/// placed EXR frames, never the MOV.
/// </summary>
public sealed record DeliveryItemResult(
    string ItemId,
    string ShotCode,
    string Status,
    string? ExrPath,
    string? MovPath,
    int FileCount,
    long TotalBytes,
    string? Checksum,
    string LinkMode,
    string? ErrorMessage);

/// <summary>
/// Files holds paths relative to PackageDir in ordinal order, and includes the CSV report itself.
/// </summary>
public sealed record DeliveryResult(
    bool Ok,
    string PackageDir,
    string? ReportPath,
    List<string> Files,
    List<DeliveryItemResult> Items);

/// <summary>
/// Builds a delivery package: each item's rendered EXR sequence and its MOV are placed under
/// <c>&lt;PackageDir&gt;/&lt;ShotCode&gt;/</c>, re-hashed, and marked VERIFIED only when the placed
/// count and digest match the source (or the manifest's expected checksum).
/// </summary>
public sealed class DeliveryStage
{
    private readonly WorkerOptions _options;
    private readonly ILogger<DeliveryStage> _log;

    public DeliveryStage(WorkerOptions options, ILogger<DeliveryStage> log)
    {
        _options = options;
        _log = log;
    }

    /// <summary>
    /// The work runs synchronously on the thread pool. Passing shutdown to Task.Run only stops a
    /// task that has not started. Once running, cancellation is seen between placements and throws
    /// out of the task, so no report is written for that run.
    /// </summary>
    public Task<DeliveryResult> RunAsync(ClaimedJob job, DeliveryManifest manifest, string machineId,
        CancellationToken cancelJob, CancellationToken shutdown)
    {
        return Task.Run(() =>
        {
            // Either the job's cancel or worker shutdown trips this token, which is handed to
            // every item.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancelJob, shutdown);
            var mapper = new PathMapper(_options.PathMappings);
            // The package path goes through the same path mappings as the item paths, so server
            // paths in the manifest resolve to local mounts.
            var packageDir = mapper.Map(manifest.PackageDir);
            Directory.CreateDirectory(packageDir);
            // Blank falls back to "copy". Place also copies for any value other than "symlink".
            var linkMode = string.IsNullOrWhiteSpace(manifest.LinkMode) ? "copy" : manifest.LinkMode;
            _log.LogInformation("Building delivery {Name} for job {JobId} in {Dir} ({Mode})",
                manifest.PackageName, job.Id, packageDir, linkMode);

            // ToList forces every item to run here, in order, before the report is built.
            var items = manifest.Items.Select(i => PlaceItem(i, mapper, packageDir, linkMode, stop.Token)).ToList();

            // Named after the package, e.g. PackageName "PKG" gives PKG_report.csv. It sits inside
            // the package, so it appears in Files.
            var reportPath = Path.Combine(packageDir, $"{manifest.PackageName}_report.csv");
            WriteReport(reportPath, items);
            // Enumerated after the report is written, so the list includes it, along with any
            // files an earlier run left in the same directory.
            var files = Directory.EnumerateFiles(packageDir, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(packageDir, f)).Order(StringComparer.Ordinal).ToList();
            // All over an empty item list is true, so a manifest with no items reports Ok with
            // only the report in the package.
            return new DeliveryResult(items.All(i => i.Status == "VERIFIED"), packageDir, reportPath, files, items);
        }, shutdown);
    }

    /// <summary>
    /// All source checks (folder, at least one frame, named MOV) happen before anything is written.
    /// Placement, re-listing and digest comparison follow.
    /// </summary>
    private DeliveryItemResult PlaceItem(DeliveryManifestItem item, PathMapper mapper, string packageDir,
        string linkMode, CancellationToken stop)
    {
        // Logs the failure and builds the FAILED row. The defaults suit failures before placement;
        // post-placement failures pass what was measured.
        DeliveryItemResult Failed(string error, string? exrPath = null, string? movPath = null,
            int count = 0, long bytes = 0, string? checksum = null)
        {
            _log.LogWarning("Delivery item {Item} ({Shot}) FAILED: {Error}", item.ItemId, item.ShotCode, error);
            return new DeliveryItemResult(item.ItemId, item.ShotCode, "FAILED", exrPath, movPath, count, bytes, checksum, linkMode, error);
        }

        var sourceDir = mapper.Map(item.ExrDir);
        if (!Directory.Exists(sourceDir)) return Failed($"Source folder not found: {sourceDir}");
        var source = SequenceFiles(sourceDir);
        if (source.Count == 0) return Failed($"No EXR frames in {sourceDir}");
        // A blank MovPath means the item has no MOV. A named MOV that is absent fails the whole
        // item.
        var movSource = string.IsNullOrWhiteSpace(item.MovPath) ? null : mapper.Map(item.MovPath);
        if (movSource != null && !File.Exists(movSource)) return Failed($"MOV not found: {movSource}");

        var shotDir = Path.Combine(packageDir, item.ShotCode);
        // The frame folder keeps the source folder's name: source .../renders/sh010_v003 with shot
        // sh010 becomes <package>/sh010/sh010_v003/.
        var exrDir = Path.Combine(shotDir, new DirectoryInfo(sourceDir).Name);
        Directory.CreateDirectory(exrDir);
        // Cancellation is checked before each frame, so frames already placed stay on disk.
        foreach (var f in source)
        {
            stop.ThrowIfCancellationRequested();
            Place(f, Path.Combine(exrDir, Path.GetFileName(f)), linkMode);
        }
        string? movPath = null;
        // The MOV lands beside the frame folder at shot level, e.g. <package>/sh010/sh010.mov.
        if (movSource != null)
        {
            stop.ThrowIfCancellationRequested();
            movPath = Path.Combine(shotDir, Path.GetFileName(movSource));
            Place(movSource, movPath, linkMode);
        }

        // Re-listed from the target folder, so stray .exr files from an earlier run there raise
        // the count and fail the count check.
        var placed = SequenceFiles(exrDir);
        // A placed link counts its target's bytes, not the link's own size.
        var bytes = placed.Sum(f => (new FileInfo(f).ResolveLinkTarget(true) as FileInfo ?? new FileInfo(f)).Length);
        // Placed frames are hashed in frame order, the same order as the source list.
        var checksum = ValidationStage.ComputeSequenceChecksum(placed, _log);
        // The manifest checksum wins when set. Otherwise the source frames are hashed so that the
        // placed copy is compared with its origin.
        var expected = string.IsNullOrWhiteSpace(item.ExpectedChecksum)
            ? ValidationStage.ComputeSequenceChecksum(source, _log)
            : item.ExpectedChecksum;
        // Checked before the digest, so a short placement reports as "Placed 2 of 3 frames" rather
        // than as a digest mismatch.
        if (placed.Count != source.Count)
            return Failed($"Placed {placed.Count} of {source.Count} frames", exrDir, movPath, placed.Count, bytes, checksum);
        // A null placed checksum always fails. Case is ignored, so an uppercase hex expected value
        // still matches.
        if (checksum is null || !string.Equals(checksum, expected, StringComparison.OrdinalIgnoreCase))
            return Failed($"Digest mismatch: placed {checksum ?? "(none)"}, expected {expected ?? "(none)"}",
                exrDir, movPath, placed.Count, bytes, checksum);

        // The MOV was placed but is neither counted nor hashed, so it does not affect VERIFIED.
        return new DeliveryItemResult(item.ItemId, item.ShotCode, "VERIFIED", exrDir, movPath, placed.Count, bytes,
            checksum, linkMode, null);
    }

    /// <summary>The folder's EXR frames in frame order, as validation hashes them.</summary>
    private static List<string> SequenceFiles(string dir) => Directory.EnumerateFiles(dir, "*.exr")
        .OrderBy(f => SequencePattern.FrameFromName(Path.GetFileName(f)))
        .ThenBy(f => f, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// File.Copy without overwrite would throw on an existing destination, and CreateSymbolicLink
    /// would too, hence the delete. The link target is made absolute so the link does not depend on
    /// the package's location.
    /// </summary>
    private static void Place(string source, string dest, string linkMode)
    {
        // A re-run replaces what an earlier run placed; deleting a link leaves its target alone.
        File.Delete(dest);
        // Mode matching ignores case: "SymLink" links, anything else copies.
        if (linkMode.Equals("symlink", StringComparison.OrdinalIgnoreCase))
            File.CreateSymbolicLink(dest, Path.GetFullPath(source));
        else
            File.Copy(source, dest);
    }

    /// <summary>
    /// Writes a header plus one line per item, in item order. An existing report is overwritten.
    /// </summary>
    private static void WriteReport(string path, List<DeliveryItemResult> items)
    {
        // Null becomes an empty field. A value containing a comma, quote, CR or LF is quoted with
        // inner quotes doubled, e.g. a"b,c becomes "a""b,c".
        static string Csv(object? v)
        {
            var s = v?.ToString() ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
        var sb = new StringBuilder();
        // Column order differs from the record's: counts and checksum come before the paths.
        sb.AppendLine("item_id,shot_code,status,file_count,total_bytes,checksum,link_mode,exr_path,mov_path,error");
        foreach (var i in items)
            sb.AppendLine(string.Join(",", new object?[]
                { i.ItemId, i.ShotCode, i.Status, i.FileCount, i.TotalBytes, i.Checksum, i.LinkMode, i.ExrPath, i.MovPath, i.ErrorMessage }
                .Select(Csv)));
        File.WriteAllText(path, sb.ToString());
    }
}
