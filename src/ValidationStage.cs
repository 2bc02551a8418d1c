/*
 * Validates a rendered image sequence on disk against its manifest and records each result as a
 * named check in one list that every helper appends to. Run first enumerates and sorts the
 * matching frame files and stops if none match. Otherwise it reads headers from a sample of frames
 * and, only when at least one header reads, runs the resolution, bit-depth/alpha, compression and
 * timecode checks on those headers. The timecode check compares the render's start against a
 * reference taken, in order, from the manifest's timing plate, a plate folder found on disk, or
 * the expected start timecode in the manifest. Finally it hashes every matched file into one
 * sequence checksum, which is returned with the checks, the file count and the byte total.
 */
using Microsoft.Extensions.Logging;

namespace VFXReviewWorker;

/// <summary>
/// Checks a finished render: frame count, gaps, duplicates, first/last frame, empty and
/// unreadable files, dimensions, bit depth, alpha, compression, and timecode.
/// Header reads are capped at a sample of frames.
/// </summary>
public sealed class ValidationStage
{
    /// <summary>
    /// Supplies the path mappings and plate search roots that only the plate-reference lookup uses.
    /// </summary>
    private readonly WorkerOptions _options;
    private readonly ILogger<ValidationStage> _log;

    public ValidationStage(WorkerOptions options, ILogger<ValidationStage> log)
    {
        _options = options;
        _log = log;
    }

    /// <param name="outputDirLocal">The render folder on this machine (after path mapping).</param>
    public ValidationOutcome Run(RenderManifest manifest, string outputDirLocal, ServerConfig config)
    {
        // Every check helper appends to this list, so the order of entries follows the order of
        // the calls below.
        var checks = new List<ValidationCheck>();

        // The returned files are sorted by frame number and frameNumbers is filled in the same
        // order, so index i of each list is the same frame; totalBytes stays 0 unless at least one
        // file matched.
        var files = EnumerateSequence(manifest, outputDirLocal, checks, out var frameNumbers, out var totalBytes);
        if (files.Count == 0)
            return new ValidationOutcome(checks, 0, 0, null); // file_count already failed — nothing else is computable.

        // Math.Max keeps the stride at least 1, so a configured 0 or negative value cannot stall
        // the sampling loop.
        var sampled = PickSamples(files, Math.Max(1, config.ValidationSampleEvery));
        var headers = ReadHeaders(sampled, checks);
        // Each header check reads headers[0], so none of them is added when every sampled header
        // failed to read.
        if (headers.Count > 0)
        {
            CheckResolution(manifest, headers, checks);
            CheckBitDepthAndChannels(manifest, headers, checks);
            CheckCompression(manifest, headers, checks);
            CheckTimecode(manifest, headers, frameNumbers, config, checks);
        }

        // The checksum covers all matched files, not just the sample, and is null if hashing any
        // of them throws.
        var checksum = ComputeSequenceChecksum(files, _log);
        return new ValidationOutcome(checks, files.Count, totalBytes, checksum);
    }

    // ── File system ──────────────────────────────────────────────────────────

    private List<string> EnumerateSequence(RenderManifest manifest, string outputDirLocal,
        List<ValidationCheck> checks, out List<int> frameNumbers, out long totalBytes)
    {
        // The out values are assigned before the early return, so the caller always gets an empty
        // list and zero bytes rather than unassigned values.
        frameNumbers = new List<int>();
        totalBytes = 0;
        var expected = manifest.TotalFrames;

        if (!Directory.Exists(outputDirLocal))
        {
            // A missing directory records only file_count; the filename, gap, duplicate,
            // first/last and size checks are not added.
            checks.Add(ValidationCheck.Fail("file_count", expected.ToString(), "0",
                $"Output directory does not exist on this machine: {outputDirLocal}"));
            return new List<string>();
        }

        var sequence = SequencePattern.FromOutputPattern(manifest.OutputPattern);
        var matched = new List<(int frame, string path)>();
        var nonConforming = new List<string>();

        foreach (var path in Directory.EnumerateFiles(outputDirLocal))
        {
            var name = Path.GetFileName(path);
            // Files lacking the pattern's extension or prefix are ignored silently, not reported;
            // only names that pass both tests but yield no frame number count as nonconforming.
            if (!name.EndsWith(sequence.Extension, StringComparison.OrdinalIgnoreCase)) continue;
            if (!name.StartsWith(sequence.Prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var frame = sequence.FrameNumberOf(name);
            if (frame is null) nonConforming.Add(name);
            else matched.Add((frame.Value, path));
        }

        // After sorting, frameNumbers[0] and frameNumbers[^1] are the lowest and highest frames,
        // which the first/last checks below rely on.
        matched.Sort((a, b) => a.frame.CompareTo(b.frame));
        var files = matched.Select(m => m.path).ToList();
        frameNumbers = matched.Select(m => m.frame).ToList();

        // Duplicates count toward this total, so a sequence with one duplicated frame and one gap
        // can still pass file_count.
        checks.Add(files.Count == expected
            ? ValidationCheck.Pass("file_count", expected.ToString(), files.Count.ToString())
            : ValidationCheck.Fail("file_count", expected.ToString(), files.Count.ToString(),
                $"Expected {expected} frames ({manifest.FrameStart}-{manifest.FrameEnd}), found {files.Count} in {outputDirLocal}"));

        // The message lists at most 10 offending names and the details carry at most 50.
        checks.Add(nonConforming.Count == 0
            ? ValidationCheck.Pass("filename_consistency", sequence.Describe(), "all files match")
            : ValidationCheck.Fail("filename_consistency", sequence.Describe(),
                $"{nonConforming.Count} nonconforming", "Files not matching the output pattern: " +
                string.Join(", ", nonConforming.Take(10)), new { files = nonConforming.Take(50) }));

        // Every check below indexes frameNumbers[0], so an empty match stops here after the count
        // and filename checks.
        if (files.Count == 0) return files;

        // Missing frames: the gap list is the most useful single thing this check can produce.
        var present = new HashSet<int>();
        // HashSet.Add returns false for a frame already seen, so each repeat after the first is
        // recorded; a frame present three times appears twice in the list.
        var duplicates = new List<int>();
        foreach (var f in frameNumbers)
            if (!present.Add(f)) duplicates.Add(f);

        var missing = new List<int>();
        // Gaps are searched only within FrameStart..FrameEnd inclusive, so stray frames outside
        // the range never fail this check. Example: range 1001-1020 with files 1001-1019 gives
        // missing = [1020].
        for (var f = manifest.FrameStart; f <= manifest.FrameEnd; f++)
            if (!present.Contains(f)) missing.Add(f);

        checks.Add(missing.Count == 0
            ? ValidationCheck.Pass("missing_frames", "none", "none")
            : ValidationCheck.Fail("missing_frames", "none", $"{missing.Count} missing",
                "Missing frames: " + Summarise(missing), new { missing = missing.Take(500) }));

        // The details carry at most 100 duplicate numbers, the missing-frame details above at most
        // 500.
        checks.Add(duplicates.Count == 0
            ? ValidationCheck.Pass("duplicate_frames", "none", "none")
            : ValidationCheck.Fail("duplicate_frames", "none", $"{duplicates.Count} duplicated",
                "Duplicate frame numbers (differing padding?): " + Summarise(duplicates), new { duplicates = duplicates.Take(100) }));

        // First/last frame is implied by the counts matching and the sequence being gap-free, but a
        // gap at either end needs its own signal: a "19 files" result with a 1001-1019 pattern is
        // otherwise a confusing diagnosis.
        checks.Add(frameNumbers[0] == manifest.FrameStart
            ? ValidationCheck.Pass("first_frame", manifest.FrameStart.ToString(), frameNumbers[0].ToString())
            : ValidationCheck.Fail("first_frame", manifest.FrameStart.ToString(), frameNumbers[0].ToString(),
                $"Sequence starts at {frameNumbers[0]}, expected {manifest.FrameStart}"));

        // The highest frame present; a sequence missing 1020 from 1001-1020 reports 1019 here.
        var last = frameNumbers[^1];
        checks.Add(last == manifest.FrameEnd
            ? ValidationCheck.Pass("last_frame", manifest.FrameEnd.ToString(), last.ToString())
            : ValidationCheck.Fail("last_frame", manifest.FrameEnd.ToString(), last.ToString(),
                $"Sequence ends at {last}, expected {manifest.FrameEnd}"));

        // File sizes are read only here, so totalBytes is filled only on this path, after the
        // sequence checks.
        var zeroByte = new List<string>();
        foreach (var f in files)
        {
            var len = new FileInfo(f).Length;
            totalBytes += len;
            if (len == 0) zeroByte.Add(Path.GetFileName(f));
        }

        checks.Add(zeroByte.Count == 0
            ? ValidationCheck.Pass("zero_byte", "none", "none")
            : ValidationCheck.Fail("zero_byte", "none", $"{zeroByte.Count} empty",
                "Zero-byte files: " + string.Join(", ", zeroByte.Take(10)), new { files = zeroByte.Take(50) }));

        return files;
    }

    /// <summary>
    /// First, middle and last frames plus an even stride between them. Never reads more than
    /// ~<c>count / sampleEvery + 3</c> headers, so cost is flat in sequence length.
    /// </summary>
    private static List<string> PickSamples(List<string> files, int sampleEvery)
    {
        // Seeds the first, middle and last indices; the SortedSet drops repeats, so a one-file
        // sequence yields the single index 0. Example: 10 files with stride 4 gives {0,5,9} plus
        // {0,4,8}, i.e. indices 0,4,5,8,9.
        var indices = new SortedSet<int> { 0, files.Count / 2, files.Count - 1 };
        for (var i = 0; i < files.Count; i += sampleEvery) indices.Add(i);
        // The range filter drops the -1 that files.Count - 1 produces for an empty list.
        return indices.Where(i => i >= 0 && i < files.Count).Select(i => files[i]).ToList();
    }

    /// <summary>
    /// Returns only the readable headers, in sample order, so headers[0] is the earliest readable
    /// sample, not necessarily the first frame.
    /// </summary>
    private List<(string path, ExrHeader header)> ReadHeaders(List<string> sampled, List<ValidationCheck> checks)
    {
        var headers = new List<(string, ExrHeader)>();
        var corrupt = new List<string>();
        foreach (var f in sampled)
        {
            // Any exception from the header read marks that file unreadable, and the loop carries
            // on with the rest of the sample.
            try { headers.Add((f, ExrHeader.Read(f))); }
            catch (Exception ex)
            {
                corrupt.Add(Path.GetFileName(f) + ": " + ex.Message);
                _log.LogWarning("Unreadable EXR header: {Path} ({Error})", f, ex.Message);
            }
        }

        // The corrupt check only speaks for the sampled frames; unsampled files are never opened
        // here.
        checks.Add(corrupt.Count == 0
            ? ValidationCheck.Pass("corrupt", "all sampled frames readable", $"{headers.Count} sampled")
            : ValidationCheck.Fail("corrupt", "all sampled frames readable", $"{corrupt.Count} unreadable",
                "Unreadable EXR headers: " + string.Join("; ", corrupt.Take(5)), new { files = corrupt.Take(50) }));

        return headers;
    }

    // ── EXR header checks ────────────────────────────────────────────────────

    private static void CheckResolution(RenderManifest m, List<(string path, ExrHeader)> headers, List<ValidationCheck> checks)
    {
        // A zero or negative dimension in the manifest means no expectation, so the check is
        // skipped rather than failed.
        if (m.Width <= 0 || m.Height <= 0)
        {
            checks.Add(ValidationCheck.Skipped("resolution", "manifest carries no expected resolution"));
            return;
        }

        var expected = $"{m.Width}x{m.Height}";
        // Every readable sample is compared, and a failure reports the first mismatched frame's
        // data size as the actual value.
        var mismatched = headers.Where(h => h.Item2.DataWidth != m.Width || h.Item2.DataHeight != m.Height).ToList();
        checks.Add(mismatched.Count == 0
            ? ValidationCheck.Pass("resolution", expected, expected)
            : ValidationCheck.Fail("resolution", expected, $"{mismatched[0].Item2.DataWidth}x{mismatched[0].Item2.DataHeight}",
                $"{mismatched.Count} of {headers.Count} sampled frames are not {expected} (first: {Path.GetFileName(mismatched[0].path)})"));
    }

    private static void CheckBitDepthAndChannels(RenderManifest m, List<(string path, ExrHeader)> headers, List<ValidationCheck> checks)
    {
        var expectedDepth = m.Expected?.BitDepth;
        // On a pass, the first sample's depth is reported as the actual value; a missing depth
        // prints as "unknown".
        var actualDepth = headers[0].Item2.BitDepth ?? "unknown";

        if (string.IsNullOrWhiteSpace(expectedDepth))
            checks.Add(ValidationCheck.Skipped("bit_depth", "no expected bit depth configured (rendered " + actualDepth + ")"));
        else
        {
            // The comparison ignores case, and a header with no bit depth counts as a mismatch.
            var mismatched = headers.Where(h => !string.Equals(h.Item2.BitDepth, expectedDepth, StringComparison.OrdinalIgnoreCase)).ToList();
            checks.Add(mismatched.Count == 0
                ? ValidationCheck.Pass("bit_depth", expectedDepth, actualDepth)
                : ValidationCheck.Fail("bit_depth", expectedDepth, mismatched[0].Item2.BitDepth ?? "unknown",
                    $"{mismatched.Count} of {headers.Count} sampled frames are not {expectedDepth}"));
        }

        // Alpha is judged from the first readable sample only, unlike bit depth, which is checked
        // on every sample.
        var alpha = headers[0].Item2.HasAlpha;
        var channelList = string.Join(",", headers[0].Item2.Channels.Select(c => c.Name));
        if (m.Expected?.Alpha is null)
            checks.Add(ValidationCheck.Skipped("alpha_channel", "no expectation configured (channels: " + channelList + ")"));
        else
            checks.Add(alpha == m.Expected.Alpha
                ? ValidationCheck.Pass("alpha_channel", m.Expected.Alpha.Value ? "alpha present" : "no alpha", channelList)
                : ValidationCheck.Fail("alpha_channel", m.Expected.Alpha.Value ? "alpha present" : "no alpha",
                    alpha ? "alpha present" : "no alpha", "Channel list is " + channelList));
    }

    private static void CheckCompression(RenderManifest m, List<(string path, ExrHeader)> headers, List<ValidationCheck> checks)
    {
        // Compression is judged from the first readable sample only.
        var compression = headers[0].Item2.CompressionName;
        // A missing compression code fails exr_type and skips the expected-compression comparison.
        if (headers[0].Item2.CompressionCode is null)
        {
            checks.Add(ValidationCheck.Fail("exr_type", "readable EXR", "no compression attribute",
                "Sampled frame has no compression attribute — not a valid EXR header"));
            return;
        }

        var expected = m.Expected?.ExrCompression;
        // With no expected compression, the check passes and reports the compression plus tiled or
        // scanline layout.
        if (string.IsNullOrWhiteSpace(expected))
        {
            checks.Add(ValidationCheck.Pass("exr_type", "valid EXR",
                compression + (headers[0].Item2.IsTiled ? ", tiled" : ", scanline")));
            return;
        }

        // A mismatched compression is a warning, not a failure.
        checks.Add(string.Equals(compression, expected, StringComparison.OrdinalIgnoreCase)
            ? ValidationCheck.Pass("exr_type", expected, compression)
            // Advisory: a plate that is readable but wrongly compressed is out of spec, not broken.
            : ValidationCheck.Warn("exr_type", expected, compression,
                $"Compression is {compression}, expected {expected} — readable, so not blocking"));
    }

    // ── Timecode ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Timecode checks three things, in order of how much they tell an editor:
    ///
    /// <list type="bullet">
    /// <item>present, and advances exactly one frame per frame — a flat or non-monotonic
    /// timeCode attribute means the EXR output module lost its stored timecode mode;</item>
    /// <item>frame rate matches the comp;</item>
    /// <item>start matches the plate (manifest path first, disk scan second).</item>
    /// </list>
    ///
    /// A near-zero render start with a plate timecode is the specific bug this catches:
    /// AE derived timecode from the frame count instead of picking up the comp's source
    /// timecode.
    /// </summary>
    private void CheckTimecode(RenderManifest m, List<(string path, ExrHeader header)> headers,
        List<int> frameNumbers, ServerConfig config, List<ValidationCheck> checks)
    {
        // Falls back to 24 fps when the manifest has none; this rate drives every
        // timecode-to-frame conversion below.
        var fps = m.Fps > 0 ? m.Fps : 24.0;
        var first = headers[0];
        var renderTc = first.header.Timecode;

        // An absent timecode on the first readable sample is recorded under timecode_plate_match
        // and skips the consistency, fps and plate checks entirely.
        if (renderTc is null)
        {
            checks.Add(ValidationCheck.Fail("timecode_plate_match", "timecode present", "absent",
                $"No timeCode attribute in {Path.GetFileName(first.path)} — the EXR output module no longer writes timecode",
                new { attributes = first.header.AttributeNames.Take(40) }));
            return;
        }

        // Run returns early on an empty match, so this is normally the lowest frame on disk;
        // FrameStart is only a fallback.
        var startFrame = frameNumbers.Count > 0 ? frameNumbers[0] : m.FrameStart;
        // When the first file's header is unreadable, the first sample is a later frame: step its
        // timecode back to the start frame.
        var firstFrame = SequencePattern.FrameFromName(Path.GetFileName(first.path)) ?? startFrame;
        // Example: start frame 1001, and the first readable sample is frame 1005 with timecode N
        // frames; renderTc becomes N−4, the timecode expected at 1001. The header's drop-frame
        // flag is copied onto the result.
        renderTc = Timecode.FromFrames(renderTc.Value.ToFrames(fps) - (firstFrame - startFrame), fps)
            with { DropFrame = renderTc.Value.DropFrame };
        var mismatches = new List<string>();
        // Every sample, including the first, is compared in frame counts, so two timecodes that
        // print differently but are the same frame still match.
        for (var i = 0; i < headers.Count; i++)
        {
            var h = headers[i].header;
            if (h.Timecode is null) { mismatches.Add(Path.GetFileName(headers[i].path) + ": no timecode"); continue; }

            // When the file name yields no frame number, the sample's position in the list is
            // added to the start frame instead.
            var frame = SequencePattern.FrameFromName(Path.GetFileName(headers[i].path)) ?? (startFrame + i);
            var expected = Timecode.FromFrames(renderTc.Value.ToFrames(fps) + (frame - startFrame), fps);
            if (h.Timecode.Value.ToFrames(fps) != expected.ToFrames(fps))
                mismatches.Add($"frame {frame}: {h.Timecode.Value} (expected {expected})");
        }

        checks.Add(mismatches.Count == 0
            ? ValidationCheck.Pass("timecode_consistency", "monotonic, 1 frame per frame", $"{headers.Count} frames sampled")
            : ValidationCheck.Fail("timecode_consistency", "monotonic, 1 frame per frame", $"{mismatches.Count} sampled frames off",
                "Timecode does not advance with the frames: " + string.Join("; ", mismatches.Take(5)), new { mismatches = mismatches.Take(50) }));

        // framesPerSecond on the render is itself worth checking: a comp at 25 under an
        // embedded 24 timebase renders a timecode the editorial will never conform.
        if (first.header.FramesPerSecond is { } embeddedFps)
        {
            // A tolerance of 0.01 fps: 23.976 against 23.98 differs by 0.004 and passes, while 25
            // against 24 fails.
            checks.Add(Math.Abs(embeddedFps - fps) < 0.01
                ? ValidationCheck.Pass("timecode_fps", fps.ToString("0.###"), embeddedFps.ToString("0.###"))
                : ValidationCheck.Fail("timecode_fps", fps.ToString("0.###"), embeddedFps.ToString("0.###"),
                    $"EXR framesPerSecond is {embeddedFps:0.###} but the comp rendered at {fps:0.###}"));
        }
        else
        {
            checks.Add(ValidationCheck.Skipped("timecode_fps", "no framesPerSecond attribute in the rendered EXRs"));
        }

        // ── Plate reference ──────────────────────────────────────────────────
        var reference = ResolveTimecodeReference(m, config);
        // With no reference, the render timecode cannot be checked, so the result is a warning,
        // not a failure.
        if (reference is null)
        {
            checks.Add(ValidationCheck.Warn("timecode_plate_match", "plate timecode", renderTc.Value.ToString(),
                "No plate reference available: the manifest carries no timing plate, none was found on disk, and no API timecode was supplied. Render timecode is unverified.",
                new { renderTimecode = renderTc.Value.ToString() }));
            return;
        }

        // Shifts the plate timecode from the plate's first frame to the render's first frame.
        // Example: plate frame 1001 at N frames, render starting at 1009, gives N+8. A positive
        // delta means the render timecode runs late.
        var plateAtRenderStart = reference.PlateTimecode.ToFrames(fps) + (startFrame - reference.PlateFirstFrame);
        var expectedTc = Timecode.FromFrames(plateAtRenderStart, fps);
        var renderAbsolute = renderTc.Value.ToFrames(fps);
        var delta = renderAbsolute - plateAtRenderStart;

        var details = new
        {
            kind = reference.Kind, platePath = reference.PlatePath, plateTimecode = reference.PlateTimecode.ToString(),
            plateFirstFrame = reference.PlateFirstFrame, renderFirstFrame = startFrame, deltaFrames = delta,
        };

        // A zero delta passes only for a manifest or derived plate; an API-derived reference is
        // still only a warning.
        if (delta == 0)
        {
            checks.Add(reference.Kind == "api"
                ? ValidationCheck.Warn("timecode_plate_match", expectedTc.ToString(), renderTc.Value.ToString(),
                    "Matches the API timecode less handles, but the plate itself could not be read — unverified.", details)
                : ValidationCheck.Pass("timecode_plate_match", expectedTc.ToString(), renderTc.Value.ToString(),
                    $"Matches {reference.Kind} plate {Path.GetFileName(reference.PlatePath ?? "")}", details));
            return;
        }

        // Adds the handle explanation when the absolute delta equals a nonzero handle count, e.g.
        // handle 8 and delta −8. Otherwise it adds the near-zero explanation when hours and
        // minutes are both zero, and in every other case nothing.
        var explanation =
            $"Render starts at {renderTc.Value} but the {reference.Kind} plate says it should be {expectedTc} " +
            $"({(delta > 0 ? "+" : "")}{delta} frames). " +
            (Math.Abs(delta) == reference.HandleFrames && reference.HandleFrames > 0
                ? $"That is exactly the {reference.HandleFrames}-frame handle: the comp was anchored to the editorial in-point instead of the plate's first frame."
                : renderTc.Value.Hours == 0 && renderTc.Value.Minutes == 0
                    ? "A near-zero timecode means the comp had no source timecode at all and AE derived it from the frame number."
                    : "");

        // A mismatch against an API reference is advisory; a mismatch against a manifest or
        // derived plate fails.
        checks.Add(reference.Kind == "api"
            ? ValidationCheck.Warn("timecode_plate_match", expectedTc.ToString(), renderTc.Value.ToString(),
                explanation + " (checked against the API value, not the plate — treat as advisory)", details)
            : ValidationCheck.Fail("timecode_plate_match", expectedTc.ToString(), renderTc.Value.ToString(),
                explanation, details));
    }

    private TimecodeReference? ResolveTimecodeReference(RenderManifest m, ServerConfig config)
    {
        var mapper = new PathMapper(_options.PathMappings);
        // The handle count comes from the manifest source when present, else the configured
        // default, and is applied to every reference kind.
        var handle = m.Source?.HandleFrames ?? config.ValidationHandleFrames;

        // 1. The producer saw the project, so a timing plate in the manifest is authoritative.
        var plate = m.Source?.TimingPlate;
        // An empty plate path is treated like no plate and goes straight to the disk search.
        if (plate is not null && !string.IsNullOrWhiteSpace(plate.Path))
        {
            var local = mapper.Map(plate.Path);
            // A missing file or unreadable header leaves header null; the warning below is logged
            // and the lookup falls through to the disk search.
            var header = File.Exists(local) ? ExrHeader.TryRead(local) : null;
            if (header?.Timecode is { } tc)
            {
                // The plate's first frame comes from its file name, then the plate's FrameStart,
                // then the manifest's FrameStart.
                var firstFrame = SequencePattern.FrameFromName(Path.GetFileName(local)) ?? plate.FrameStart ?? m.FrameStart;
                return new TimecodeReference("manifest", local, tc, firstFrame, handle);
            }

            _log.LogWarning("Timing plate from manifest is unreadable: {Path}", local);
        }

        // 2. Derive it from the show's plate folder on the render machine.
        var derived = FindPlateOnDisk(m, mapper);
        // FindPlateOnDisk returns a zero handle count; the record copy sets the resolved count.
        if (derived is not null) return derived with { HandleFrames = handle };

        // 3. Last resort: what the API supplied, taken at face value.
        var apiTc = Timecode.Parse(m.Expected?.TimecodeStart);
        // When the manifest has no parseable start timecode, no reference exists and null is
        // returned.
        if (apiTc is not null)
        {
            // The API is near-universally absolute source timecode including handles.
            var fps = m.Fps > 0 ? m.Fps : 24;
            // Example: an API start of N frames with an 8-frame handle gives a reference of N−8 at
            // the manifest's FrameStart.
            var atCleanIn = Timecode.FromFrames(apiTc.Value.ToFrames(fps) - handle, fps);
            return new TimecodeReference("api", null, atCleanIn, m.FrameStart, handle);
        }

        return null;
    }

    /// <summary>
    /// Looks under each configured plate root and its immediate subfolders, either for a folder
    /// named after the shot that holds plate folders, or for folders named <c>shot_*</c>.
    /// </summary>
    private TimecodeReference? FindPlateOnDisk(RenderManifest m, PathMapper mapper)
    {
        // Both configured roots and a shot code are required; without either, the disk search is
        // skipped.
        if (_options.PlateSearchRoots.Count == 0 || string.IsNullOrWhiteSpace(m.ShotCode)) return null;

        var candidates = new List<(string dir, int frames)>();
        foreach (var rootRaw in _options.PlateSearchRoots)
        {
            var root = mapper.Map(rootRaw);
            if (!Directory.Exists(root)) continue;

            // Each root is searched along with its immediate subfolders; if listing them throws,
            // only the root itself is searched.
            var roots = new List<string> { root };
            try { roots.AddRange(Directory.EnumerateDirectories(root)); } catch { }

            foreach (var r in roots)
            {
                try
                {
                    // First layout: a folder named exactly after the shot, whose subfolders are
                    // the candidate plates.
                    var nested = Path.Combine(r, m.ShotCode);
                    if (Directory.Exists(nested))
                        foreach (var d in Directory.EnumerateDirectories(nested)) AddCandidate(candidates, d);

                    // Second layout: sibling folders whose names start with the shot code and an
                    // underscore.
                    foreach (var d in Directory.EnumerateDirectories(r, m.ShotCode + "_*"))
                        AddCandidate(candidates, d);
                }
                catch { /* unreadable root is not a validation failure */ }
            }
        }

        if (candidates.Count == 0) return null;

        // Take the single plate whose frame count matches this render exactly; failing that,
        // only a lone candidate is trusted.
        var exact = candidates.Where(c => c.frames == m.TotalFrames).ToList();
        (string dir, int frames)? pick = exact.Count == 1 ? exact[0]
                   : exact.Count == 0 && candidates.Count == 1 ? candidates[0]
                   : null;

        if (pick is null)
        {
            _log.LogWarning("Plate reference ambiguous for {Shot}: {Candidates}",
                m.ShotCode, string.Join(", ", candidates.Select(c => Path.GetFileName(c.dir))));
            return null;
        }

        // The ordinally first .exr name is taken as the plate's first frame, which holds when
        // frame numbers share the same padding.
        var firstFile = Directory.EnumerateFiles(pick.Value.dir, "*.exr").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
        if (firstFile is null) return null;
        var header = ExrHeader.TryRead(firstFile);
        // A plate without a timecode yields null, so the caller falls back to the API value.
        if (header?.Timecode is not { } tc) return null;

        var firstFrame = SequencePattern.FrameFromName(Path.GetFileName(firstFile)) ?? m.FrameStart;
        // The handle count is supplied by the caller.
        return new TimecodeReference("derived", firstFile, tc, firstFrame, 0);
    }

    private static void AddCandidate(List<(string dir, int frames)> candidates, string dir)
    {
        try
        {
            // Counts only .exr files; a folder with none never becomes a candidate.
            var count = Directory.EnumerateFiles(dir, "*.exr").Count();
            if (count > 0) candidates.Add((dir, count));
        }
        catch { /* unreadable candidate is skipped, not fatal */ }
    }

    /// <summary>
    /// Combines the xxHash64 of every file, in sequence order, into one xxHash64 digest.
    /// DeliveryStage re-hashes what it places with the same digest.
    /// </summary>
    internal static string? ComputeSequenceChecksum(List<string> files, ILogger log)
    {
        try
        {
            var state = new XxHash64.State(0);
            foreach (var f in files)
            {
                // Each file's hash string is fed into the running state as ASCII, so the digest
                // changes if any file's content or the file order changes.
                var fileHash = XxHash64.HashFile(f, 1024 * 1024);
                state.Update(System.Text.Encoding.ASCII.GetBytes(fileHash));
            }
            // Formats the 64-bit digest as 16 lowercase hex digits.
            return state.Digest().ToString("x16");
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Sequence checksum failed");
            return null;
        }
    }

    private static string Summarise(IEnumerable<int> numbers)
    {
        var list = numbers.Take(12).ToList();
        // Shows at most 12 values and marks any more with an ellipsis; for example, 15 missing
        // frames print the first 12 followed by ", …".
        var suffix = numbers.Count() > 12 ? ", …" : "";
        return string.Join(", ", list) + suffix;
    }
}
