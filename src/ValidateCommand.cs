/*
 * Checks a folder of .exr renders offline and prints the results. It reads the command-line flags,
 * then infers the shot code, frame range, file pattern and image size from the sorted file names
 * and the first file's header. From these it builds a RenderManifest and runs ValidationStage on
 * it. It then prints one line per check and returns 2 for bad usage or input, 1 if any check
 * failed, and 0 otherwise.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VFXReviewWorker.Models;
using VFXReviewWorker.Validation;

namespace VFXReviewWorker;

/// <summary>
/// Checks a render folder without a server and prints the results to the console. An optional plate frame
/// can be given for the timing check.
/// </summary>
public static class ValidateCommand
{
    public static int Run(string[] args)
    {
        // The directory is the token right after "--validate"; a token starting with '-' there
        // counts as no value.
        var dir = args.SkipWhile(a => !a.Equals("--validate", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(dir) || dir.StartsWith('-'))
        {
            Console.Error.WriteLine("Usage: VFXReviewWorker.exe --validate <renderDir> [--plate <plateFirstFrame.exr>] [--fps 24] [--sample 25]");
            return 2;
        }
        if (!Directory.Exists(dir)) { Console.Error.WriteLine("Not a directory: " + dir); return 2; }

        var plate  = ArgValue(args, "--plate");
        // If --fps or --sample is absent or doesn't parse, the defaults 24 and 25 are used.
        var fps    = double.TryParse(ArgValue(args, "--fps"), out var f) ? f : 24;
        var sample = int.TryParse(ArgValue(args, "--sample"), out var n) ? n : 25;

        // The ordinal sort makes exrs[0] fixed, and that first name drives the shot, the pattern
        // and the header read.
        var exrs = Directory.EnumerateFiles(dir, "*.exr").OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (exrs.Count == 0) { Console.Error.WriteLine("No .exr files in " + dir); return 2; }

        var first = Path.GetFileName(exrs[0]);
        // Names without a frame number are dropped here but still count in exrs.Count.
        var frames = exrs.Select(x => SequencePattern.FrameFromName(Path.GetFileName(x))).Where(x => x is not null).Select(x => x!.Value).ToList();

        // Take what's before the first dot, then cut it at the first "_cmp_" for the shot code.
        var stem = first.Contains('.') ? first[..first.IndexOf('.')] : Path.GetFileNameWithoutExtension(first);
        // For example, the stem "ab010_cmp_v003" gives the shot "ab010"; without "_cmp_" the whole
        // stem is the shot.
        var shot = stem.Split("_cmp_")[0];

        // The first frame's header stands in for the whole sequence's dimensions.
        var header = ExrHeader.TryRead(exrs[0]);

        // If no frame numbers were found, the range falls back to 1 through the file count; if
        // there is no header, width and height are 0.
        var manifest = new RenderManifest
        {
            ShotCode   = shot,
            OutputDir  = dir,
            OutputPattern = stem + ".[#####].exr",
            FrameStart = frames.Count > 0 ? frames.Min() : 1,
            FrameEnd   = frames.Count > 0 ? frames.Max() : exrs.Count,
            Fps    = fps,
            Width  = header?.DataWidth  ?? 0,
            Height = header?.DataHeight ?? 0,
            Source = plate is null ? null : new ManifestSource
            {
                TimingPlate = new PlateRef { Path = plate, FrameStart = SequencePattern.FrameFromName(Path.GetFileName(plate)) },
                StartSource = "supplied on the command line",
            },
        };

        var stage = new ValidationStage(new WorkerOptions { ServerUrl = "n/a", ApiKey = "n/a" }, NullLogger<ValidationStage>.Instance);
        // Only the sampling interval is set on ServerConfig here.
        var outcome = stage.Run(manifest, dir, new ServerConfig { ValidationSampleEvery = sample });

        Console.WriteLine();
        Console.WriteLine($"{exrs.Count} files in {dir}");
        Console.WriteLine($"inferred range {manifest.FrameStart}-{manifest.FrameEnd} at {fps} fps, pattern {manifest.OutputPattern}");
        if (plate is not null) Console.WriteLine("timing plate " + plate);
        Console.WriteLine();

        foreach (var c in outcome.Checks)
        {
            // Any status other than PASS, FAIL or WARN prints as skip.
            var tag = c.Status switch { "PASS" => "  ok  ", "FAIL" => " FAIL ", "WARN" => " warn ", _ => " skip " };
            Console.WriteLine($"[{tag}] {c.CheckName,-24} {Describe(c)}");
        }

        Console.WriteLine();
        Console.WriteLine("checksum (xxh64): " + (outcome.Checksum ?? "(not computed)"));
        // Only FAIL affects the exit code; WARN does not.
        var fails = outcome.Checks.Count(c => c.Status == "FAIL");
        Console.WriteLine(fails == 0 ? "PASSED" : $"FAILED — {fails} check(s)");
        return fails != 0 ? 1 : 0;
    }

    private static string Describe(ValidationCheck c)
    {
        // A message wins; otherwise equal values print once, and different ones print as, say,
        // "expected 1920, got 2048".
        if (!string.IsNullOrWhiteSpace(c.Message)) return c.Message;
        if (c.Expected is null && c.Actual is null) return "";
        return c.Expected == c.Actual ? (c.Actual ?? "") : $"expected {c.Expected}, got {c.Actual}";
    }

    private static string? ArgValue(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Returns null when the flag is missing or is the last argument; the next token is taken
        // as is, even if it starts with '-'.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
