/*
 * Runs preview and delivery jobs through the executor and the stages directly. Each test checks
 * the spooled report, the result flags and messages, and the files left on disk.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace VFXReviewWorker.Tests;

public class PreviewAndDeliveryTests
{
    /// <summary>
    /// Six frames 1001–1006 match totalFrames 6. The template declares REVIEW at 1280x720, 24 fps,
    /// so passing another templateComp makes the build fail.
    /// </summary>
    private static object PreviewManifest(Harness h, string templateComp = "REVIEW")
    {
        var renders = h.Dir.Sub("renders");
        Exr.Sequence(renders, "sh010", 1001, 1006);
        var template = Path.Combine(h.Dir.Path, "template.aep");
        File.WriteAllText(template, """{ "comps": { "REVIEW": { "width": 1280, "height": 720, "fps": 24 } } }""");
        return new
        {
            shotCode = "sh010", versionString = "v001", outputDir = renders, templateAep = template, templateComp,
            movTemplate = "ProRes", mp4Template = "H.264", frameStart = 1001, totalFrames = 6, fps = 24,
            movOutput = Path.Combine(h.Dir.Path, "previews", "sh010.mov"),
            mp4Output = Path.Combine(h.Dir.Path, "previews", "sh010.mp4"),
        };
    }

    [Fact]
    public async Task Preview_job_finalizes_with_the_uploaded_preview_and_cleans_scratch()
    {
        using var h = new Harness();
        var job = Harness.Job("p1", "PREVIEW_ONLY", PreviewManifest(h));
        // Like ffmpeg, it writes plenty to stderr before the thumbnail (its last argument).
        var ffmpeg = Path.Combine(h.Dir.Path, "ffmpeg");
        // The loop leaves the last argument in out, so the script writes "jpeg" to the thumbnail
        // path after 200000 bytes of stderr.
        File.WriteAllText(ffmpeg, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' . >&2\nfor a; do out=$a; done\necho jpeg > \"$out\"\n");
        // On Unix the script needs the execute bit to be started.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(ffmpeg, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await h.Executor(h.Options(ffmpeg: ffmpeg)).RunAsync(job, "m1", new ServerConfig(), CancellationToken.None, CancellationToken.None);

        var (kind, finalize) = Assert.Single(h.Reports());
        Assert.Equal("finalize", kind);
        var artifacts = finalize.GetProperty("artifacts");
        Assert.Equal("key-preview", artifacts.GetProperty("previewMovKey").GetString());
        Assert.Equal("key-thumbnail", artifacts.GetProperty("thumbnailKey").GetString());
        Assert.EndsWith("sh010.mov", artifacts.GetProperty("deliveryMovPath").GetString());
        var media = finalize.GetProperty("media");
        // Size comes from the template comp and the count from the six frames.
        Assert.Equal((1280, 720, 6), (media.GetProperty("width").GetInt32(), media.GetProperty("height").GetInt32(),
            media.GetProperty("frameCount").GetInt32()));
        // Scratch entries named for job p1 are gone after the job ends.
        Assert.Empty(Directory.EnumerateFiles(WorkerOptions.ScratchDir, "job_p1_*"));
    }

    [Fact]
    public async Task Preview_stage_fails_on_missing_script_missing_result_or_a_failed_build()
    {
        using var h = new Harness();
        var job = Harness.Job("p2", "PREVIEW_ONLY", PreviewManifest(h, templateComp: "MISSING"));
        // Calls the preview stage directly, varying only the options.
        async Task<PreviewStageResult> Run(WorkerOptions o) => await h.Preview(o).RunAsync(job, job.AsPreviewManifest(),
            "m1", new ServerConfig(), CancellationToken.None, CancellationToken.None);

        var noScript = await Run(h.Options(previewScript: Path.Combine(h.Dir.Path, "none.jsx")));
        // A missing script is not worth retrying.
        Assert.Equal((false, false), (noScript.Success, noScript.Retryable));
        Assert.StartsWith("Preview build script not found", noScript.ErrorMessage);

        var noResult = await Run(h.Options(afterFx: "/bin/true"));
        // An afterFx that exits without writing a result file is marked retryable.
        Assert.Equal((false, true), (noResult.Success, noResult.Retryable));
        Assert.StartsWith("Headless AE produced no result file", noResult.ErrorMessage);

        var failed = await Run(h.Options());
        // A build reporting failure is final, and its error is passed through.
        Assert.Equal((false, false), (failed.Success, failed.Retryable));
        Assert.Equal("Preview build failed: Template comp not found: MISSING", failed.ErrorMessage);
    }

    private static (string Good, string Mov) Source(Harness h)
    {
        // Three frames 1001–1003 plus a small MOV form one good item.
        var good = h.Dir.Sub("sh010");
        Exr.Sequence(good, "sh010", 1001, 1003);
        var mov = Path.Combine(h.Dir.Path, "sh010.mov");
        File.WriteAllText(mov, "movie");
        return (good, mov);
    }

    [Fact]
    public async Task Delivery_job_reports_verified_and_failed_items_with_the_csv_report()
    {
        using var h = new Harness();
        var (good, mov) = Source(h);
        var job = Harness.Job("d1", "DELIVERY_BUILD", new
        {
            packageName = "PKG", packageDir = Path.Combine(h.Dir.Path, "pkg"),
            items = new object[]
            {
                new { itemId = "i1", shotCode = "sh010", exrDir = good, movPath = mov },
                new { itemId = "i2", shotCode = "sh020", exrDir = Path.Combine(h.Dir.Path, "sh020") },
            },
        });
        await h.Executor().RunAsync(job, "m1", new ServerConfig(), CancellationToken.None, CancellationToken.None);

        var (kind, delivery) = Assert.Single(h.Reports());
        Assert.Equal("delivery", kind);
        Assert.False(delivery.GetProperty("ok").GetBoolean());
        Assert.Equal("key-report", delivery.GetProperty("reportKey").GetString());
        // The job's error message begins with the failed item's shot code.
        Assert.StartsWith("sh020: Source folder not found", delivery.GetProperty("errorMessage").GetString());
        var items = delivery.GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(("VERIFIED", 3), (items[0].GetProperty("status").GetString(), items[0].GetProperty("fileCount").GetInt32()));
        Assert.Equal("FAILED", items[1].GetProperty("status").GetString());
        var files = delivery.GetProperty("manifest").GetProperty("files").EnumerateArray().Select(f => f.GetString()).ToList();
        Assert.Contains("PKG_report.csv", files);
        // Paths are relative to the package, so the MOV appears under its shot folder.
        Assert.Contains(Path.Combine("sh010", "sh010.mov"), files);
        var csv = File.ReadAllLines(Path.Combine(h.Dir.Path, "pkg", "PKG_report.csv"));
        // Header plus one row each for i1 and i2.
        Assert.Equal(3, csv.Length);
        Assert.StartsWith("i1,sh010,VERIFIED,3,", csv[1]);
    }

    [Fact]
    public async Task Delivery_stage_verifies_against_the_expected_checksum_in_either_link_mode()
    {
        using var h = new Harness();
        var (good, mov) = Source(h);
        var o = h.Options();
        // The validation checksum of the same frames serves as the expected value for the
        // delivery.
        var validated = new ValidationStage(o, NullLogger<ValidationStage>.Instance).Run(new RenderManifest
        {
            OutputDir = good, OutputPattern = "sh010.[####].exr", FrameStart = 1001, FrameEnd = 1003,
        }, good, new ServerConfig()).Checksum;
        var stage = new DeliveryStage(o, NullLogger<DeliveryStage>.Instance);
        async Task<DeliveryResult> Run(string linkMode, params DeliveryManifestItem[] items) =>
            await stage.RunAsync(Harness.Job("d2", "DELIVERY_BUILD", new { }), new DeliveryManifest
            {
                PackageName = "P", PackageDir = Path.Combine(h.Dir.Path, "pkg-" + linkMode), LinkMode = linkMode, Items = items.ToList(),
            }, "m1", CancellationToken.None, CancellationToken.None);

        // One package holding a good item, a wrong checksum, a missing MOV and an empty folder,
        // each failing at a different step.
        var copied = await Run("copy",
            new() { ItemId = "ok", ShotCode = "sh010", ExrDir = good, MovPath = mov, ExpectedChecksum = validated },
            new() { ItemId = "bad", ShotCode = "sh011", ExrDir = good, ExpectedChecksum = "0123456789abcdef" },
            new() { ItemId = "nomov", ShotCode = "sh012", ExrDir = good, MovPath = mov + ".missing" },
            new() { ItemId = "empty", ShotCode = "sh013", ExrDir = h.Dir.Sub("empty") });
        Assert.Equal(("VERIFIED", validated), (copied.Items[0].Status, copied.Items[0].Checksum));
        // All three frames are placed, but the placed digest differs from the given value.
        Assert.StartsWith("Digest mismatch", copied.Items[1].ErrorMessage);
        Assert.StartsWith("MOV not found", copied.Items[2].ErrorMessage);
        Assert.StartsWith("No EXR frames", copied.Items[3].ErrorMessage);
        // A single failed item makes the whole result not Ok.
        Assert.False(copied.Ok);

        // No expected checksum, so the links are compared against the source frames' digest.
        var linked = await Run("symlink", new DeliveryManifestItem { ItemId = "ok", ShotCode = "sh010", ExrDir = good });
        Assert.True(linked.Ok);
        // Byte totals agree because a link counts its target's size.
        Assert.Equal(copied.Items[0].TotalBytes, linked.Items[0].TotalBytes);
        // A non-null LinkTarget shows the frame was placed as a link, not copied.
        Assert.NotNull(new FileInfo(Path.Combine(linked.Items[0].ExrPath!, "sh010.1001.exr")).LinkTarget);
    }
}
