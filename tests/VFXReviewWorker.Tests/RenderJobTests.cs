/*
 * Drives the worker end to end through the Harness. Each test builds a render manifest against a
 * JSON project file and runs the executor, runner, spooler or API client against the loopback
 * backend. It then reads back the spooled reports and the requests the backend recorded. The
 * render, cancellation and stall tests differ only in the comp name and the per-frame time written
 * into the project, while the reconcile and spool tests script the backend's answers through
 * Respond.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace VFXReviewWorker.Tests;

public class RenderJobTests
{
    /// <summary>A stand-in project with one comp, and a manifest rendering 1001-1004 from it.</summary>
    private static object Manifest(Harness h, string comp = "shot", double secondsPerFrame = 0)
    {
        // The project is written as plain JSON with a comps map keyed by name, so a manifest whose
        // compName is not a key, as in the "nope" test, finds no comp.
        var project = Path.Combine(h.Dir.Path, "shot.aep");
        File.WriteAllText(project, JsonSerializer.Serialize(new
        {
            comps = new Dictionary<string, object>
            {
                ["shot"] = new { width = 1920, height = 1080, fps = 24, startFrame = 1001, startTimecode = "01:00:00:00",
                    channels = new[] { "R", "G", "B", "A" }, pixelType = "half", compression = "ZIP", secondsPerFrame },
            },
        }));
        // The expected block repeats the comp's half pixel type, alpha channel, ZIP compression
        // and start timecode, so a clean render passes validation; frames 1001-1004 give four
        // files.
        return new
        {
            shotCode = "sh010", aepPath = project, compName = comp, frameStart = 1001, frameEnd = 1004, fps = 24,
            width = 1920, height = 1080, outputDir = Path.Combine(h.Dir.Path, "out"), outputPattern = "sh010.[####].exr",
            expected = new { bitDepth = "half", alpha = true, exrCompression = "ZIP", timecodeStart = "01:00:00:00" },
        };
    }

    [Fact]
    public async Task Render_job_reports_completion_then_validation()
    {
        using var h = new Harness();
        var job = Harness.Job("r1", "RENDER", Manifest(h));
        await h.Executor().RunAsync(job, "m1", new ServerConfig(), CancellationToken.None, CancellationToken.None);

        var reports = h.Reports();
        // Reports come back in the order they were spooled, so completion must be spooled before
        // validation.
        Assert.Equal(new[] { "complete-render", "validation" }, reports.Select(r => r.Kind));
        var complete = reports[0].Payload;
        Assert.Equal(4, complete.GetProperty("exrFileCount").GetInt32());
        // "key-log" is the backend's default presign answer, "key-" plus the kind sent in the
        // request body, so the log was presigned with kind "log".
        Assert.Equal("key-log", complete.GetProperty("logFileKey").GetString());
        Assert.Contains("PROGRESS:", complete.GetProperty("logTail").GetString());
        var validation = reports[1].Payload;
        Assert.All(validation.GetProperty("checks").EnumerateArray(), c => Assert.NotEqual("FAIL", c.GetProperty("status").GetString()));
        Assert.Matches("^[0-9a-f]{16}$", validation.GetProperty("checksum").GetString());
        Assert.Contains(h.Backend.Paths("PATCH"), p => p == "/api/ext/render/jobs/r1/progress");
        // Once the job has finished its state file is gone, so a later reconcile finds nothing to
        // report.
        Assert.False(File.Exists(WorkerOptions.StateFilePath));
    }

    [Fact]
    public async Task Render_job_with_an_unknown_comp_fails_without_retry()
    {
        using var h = new Harness();
        var job = Harness.Job("r2", "RENDER", Manifest(h, comp: "nope"));
        await h.Executor().RunAsync(job, "m1", new ServerConfig(), CancellationToken.None, CancellationToken.None);

        // An unknown comp ends in exactly one report, a non-retryable fail, with no completion or
        // validation report.
        var (kind, fail) = Assert.Single(h.Reports());
        Assert.Equal("fail", kind);
        Assert.False(fail.GetProperty("retryable").GetBoolean());
        Assert.Contains("No comp was found", fail.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task Render_job_cancelled_by_the_server_is_acknowledged()
    {
        using var h = new Harness();
        var job = Harness.Job("r3", "RENDER", Manifest(h, secondsPerFrame: 5));
        // Four frames at 5 seconds each outlast this 1-second token, which is passed as the first
        // token and yields the "Cancelled by server" message.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await h.Executor().RunAsync(job, "m1", new ServerConfig(), cancel.Token, CancellationToken.None);

        var (kind, fail) = Assert.Single(h.Reports());
        Assert.Equal("fail", kind);
        Assert.Equal("Cancelled by server", fail.GetProperty("errorMessage").GetString());
        Assert.False(fail.GetProperty("retryable").GetBoolean());
    }

    [Fact]
    public async Task Aerender_without_progress_is_killed_as_a_retryable_stall()
    {
        using var h = new Harness();
        var o = h.Options();
        var job = Harness.Job("r4", "RENDER", Manifest(h, secondsPerFrame: 30));
        // With the runner called directly, a 1-second stall timeout against 30 seconds per frame
        // ends the run with exit code -2 and a retryable failure.
        var result = await h.Runner(o).RunAsync(job, job.AsRenderManifest(), "m1", Path.Combine(h.Dir.Path, "out"),
            new ServerConfig { StallTimeoutSeconds = 1 }, CancellationToken.None, CancellationToken.None);
        Assert.Equal((-2, true), (result.ExitCode, result.Retryable));
        Assert.Contains("stall timeout", result.ErrorMessage);
    }

    [Fact]
    public async Task Reconcile_reports_a_crash_only_while_the_server_still_shows_the_job_as_ours()
    {
        using var h = new Harness();
        var status = "RUNNING";
        // The lambda captures status by reference, so setting it to COMPLETE below changes what
        // the export endpoint reports for r5 on the second reconcile.
        h.Backend.Respond = (_, path) => path == "/api/ext/exports/e1"
            ? (200, JsonSerializer.Serialize(new { export = new { renderJobs = new[] { new { id = "r5", status } } } }))
            : null;
        var state = JsonSerializer.Serialize(new CurrentJobState { JobId = "r5", ExportId = "e1", MachineId = "m1" }, WorkerOptions.JsonOpts);
        Directory.CreateDirectory(WorkerOptions.DataDir);

        File.WriteAllText(WorkerOptions.StateFilePath, state);
        await h.Executor().ReconcileAsync("m1", CancellationToken.None);
        // The export still lists r5 as RUNNING, so a retryable fail is spooled and the state file
        // is removed.
        var (kind, fail) = Assert.Single(h.Reports());
        Assert.Equal("fail", kind);
        Assert.True(fail.GetProperty("retryable").GetBoolean());
        Assert.False(File.Exists(WorkerOptions.StateFilePath));

        status = "COMPLETE";
        File.WriteAllText(WorkerOptions.StateFilePath, state);
        await h.Executor().ReconcileAsync("m1", CancellationToken.None);
        // Reports accumulate in the same spool folder, so still exactly one means a COMPLETE job
        // adds no report, yet its state file is cleared all the same.
        Assert.Single(h.Reports());
        Assert.False(File.Exists(WorkerOptions.StateFilePath));
    }

    [Fact]
    public async Task Spool_replays_in_order_retrying_the_oldest_until_accepted()
    {
        using var h = new Harness();
        var attempts = 0;
        // The && short-circuits, so attempts counts only posts to /a/fail; only the first of them
        // gets 503, later ones fall through to the default 200.
        h.Backend.Respond = (_, path) => path.EndsWith("/a/fail") && ++attempts == 1 ? (503, "{}") : null;
        var o = h.Options();
        var spooler = new ReportSpooler(h.Api(o), NullLogger<ReportSpooler>.Instance, h.SpoolDir);
        // The oldest file is not JSON at all: it is dropped, not retried ahead of the rest.
        File.WriteAllText(Path.Combine(h.SpoolDir, "00000000000000000000_000000.json"), "{ not json");
        spooler.Enqueue("fail", "a", new() { ["n"] = 1 });
        spooler.Enqueue("complete-render", "b", new() { ["n"] = 2 });
        spooler.Enqueue("finalize", "c", new() { ["n"] = 3 });

        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var run = spooler.RunAsync(stop.Token);
        while (spooler.HasPending && !stop.IsCancellationRequested) await Task.Delay(50);
        stop.Cancel();
        await run;

        Assert.False(spooler.HasPending);
        // The first /a/fail appears twice, 503 then 200, and b and c go out only after it; the
        // unparsable file produces no request at all.
        Assert.Equal(new[] { "/api/ext/render/jobs/a/fail", "/api/ext/render/jobs/a/fail",
            "/api/ext/render/jobs/b/complete-render", "/api/ext/render/jobs/c/finalize" }, h.Backend.Paths("POST"));
    }

    [Fact]
    public async Task Lifecycle_report_is_done_when_accepted_or_permanently_rejected()
    {
        using var h = new Harness();
        var api = h.Api(h.Options());
        foreach (var (status, done) in new[] { (200, true), (404, true), (409, true), (500, false), (401, false) })
        {
            h.Backend.Respond = (_, _) => (status, "{}");
            // 200, 404 and 409 count as done; 500 and 401 return false.
            Assert.Equal(done, await api.SendLifecycleAsync("validation", "j", new(), CancellationToken.None));
        }
        // A kind outside the lifecycle kinds throws ArgumentOutOfRangeException instead of
        // returning a result.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => api.SendLifecycleAsync("other", "j", new(), CancellationToken.None));
    }
}
