/*
 * Runs aerender.exe as a child process for one render job and turns its output into a
 * RenderResult. RunAsync builds comp, frame-range, template and output arguments from a manifest
 * and clears stale outputs first. RunProjectAsync renders a prepared project with -mp instead.
 * Both hand off to ExecuteAsync, which copies every stdout and stderr line into a per-job log file
 * and a 200-line tail, and parses frame numbers for progress and ETA. It then polls every two
 * seconds for cancellation, stall and a ten-second progress report sent through ApiClient.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace VFXReviewWorker;

/// <summary>
/// Headless After Effects render via aerender.exe. There is NO wall-clock job timeout —
/// a render may legitimately run a day+; only a sustained no-progress stall aborts.
/// Full stdout+stderr are teed to logs\aerender_&lt;jobId&gt;.log.
/// </summary>
public sealed class AerenderRunner
{
    private readonly WorkerOptions _options;
    private readonly ApiClient _api;
    private readonly ILogger<AerenderRunner> _log;

    public AerenderRunner(WorkerOptions options, ApiClient api, ILogger<AerenderRunner> log)
    {
        _options = options;
        _api = api;
        _log = log;
    }

    /// <summary>
    /// Render an already-prepared project with -mp. Progress/stall/cancel semantics are
    /// identical to <see cref="RunAsync"/>.
    /// </summary>
    public Task<RenderResult> RunProjectAsync(string jobId, string machineId, string projectPathLocal,
        int totalFrames, ServerConfig config, CancellationToken cancelJob, CancellationToken shutdown)
    {
        var arguments = new List<string> { "-project", projectPathLocal, "-mp" };
        _log.LogInformation("Rendering prepared project for job {JobId}: {Project}", jobId, projectPathLocal);
        // frameStart is 0 here, so the reported current frame is framesDone - 1.
        return ExecuteAsync(jobId, machineId, arguments, totalFrames, frameStart: 0, config,
            logFileName: $"aerender_{jobId}_preview.log", cancelJob, shutdown);
    }

    public async Task<RenderResult> RunAsync(ClaimedJob job, RenderManifest m, string machineId,
        string outputDirLocal, ServerConfig config, CancellationToken cancelJob, CancellationToken shutdown)
    {
        var mapper = new PathMapper(_options.PathMappings);
        var aep = mapper.Map(m.AepPath);
        var outputPattern = Path.Combine(outputDirLocal, m.OutputPattern);
        // Runs before launch: sweeping after aerender started would delete frames this run is
        // already writing.
        PrepareOutputDir(outputDirLocal, m.OutputPattern);

        var arguments = new List<string>
        {
            "-project", aep,
            "-comp", m.CompName,
            "-s", m.FrameStart.ToString(),
            "-e", m.FrameEnd.ToString(),
        };
        // Null or empty templates add no flag at all, rather than a flag with an empty value.
        if (!string.IsNullOrEmpty(m.RenderSettingsTemplate))
        {
            arguments.Add("-RStemplate");
            arguments.Add(m.RenderSettingsTemplate);
        }
        if (!string.IsNullOrEmpty(m.OutputModuleTemplate))
        {
            arguments.Add("-OMtemplate");
            arguments.Add(m.OutputModuleTemplate);
        }
        arguments.Add("-output");
        arguments.Add(outputPattern);

        _log.LogInformation("Launching aerender for job {JobId}: {Aep} comp \"{Comp}\" frames {S}-{E} → {Out}",
            job.Id, aep, m.CompName, m.FrameStart, m.FrameEnd, outputPattern);

        return await ExecuteAsync(job.Id, machineId, arguments, m.TotalFrames, m.FrameStart, config,
            logFileName: $"aerender_{job.Id}.log", cancelJob, shutdown);
    }

    private async Task<RenderResult> ExecuteAsync(string jobId, string machineId, List<string> arguments,
        int totalFrames, int frameStart, ServerConfig config, string logFileName,
        CancellationToken cancelJob, CancellationToken shutdown)
    {
        // The log is overwritten (append: false), so rerunning the same job id replaces the
        // earlier log file.
        var fullLogPath = Path.Combine(WorkerOptions.LogsDir, logFileName);
        Directory.CreateDirectory(WorkerOptions.LogsDir);

        var psi = new ProcessStartInfo
        {
            FileName = _options.AerenderPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in arguments) psi.ArgumentList.Add(a);

        // Keeps the last 200 lines for the server and error results; the 10 is passed to
        // EtaCalculator unchanged.
        var tail = new LogTail(200);
        var eta = new EtaCalculator(10);
        var sw = Stopwatch.StartNew();
        // Starting the stall clock at launch means a render that never prints a frame line is
        // still killed after StallTimeoutSeconds. lastReportAt at MinValue makes the first
        // progress report go out on the first poll.
        var lastProgressAt = DateTimeOffset.UtcNow;
        var lastReportAt = DateTimeOffset.MinValue;
        var framesDone = 0;
        string? firstError = null;
        bool nonRetryable = false;
        bool cancelledByServer = false;

        using var process = new Process { StartInfo = psi };
        await using var fullLog = new StreamWriter(fullLogPath, append: false, Encoding.UTF8);
        var logLock = new object();

        // Called on the process reader threads; a null line marks end of stream. The log writer
        // and tail are only touched under logLock because stdout and stderr callbacks can run at
        // the same time.
        void OnLine(string? line, bool isStderr)
        {
            if (line is null) return;
            lock (logLock)
            {
                fullLog.WriteLine(line);
                tail.Add(line);
            }
            var frame = ProgressParser.ParseFrame(line);
            if (frame is not null)
            {
                // Math.Max keeps the counter from moving backwards when frame lines repeat or
                // arrive out of order.
                framesDone = Math.Max(framesDone, frame.Value);
                lastProgressAt = DateTimeOffset.UtcNow;
                eta.RecordFrame(lastProgressAt);
            }
            if ((isStderr || ProgressParser.IsErrorLine(line)) && !string.IsNullOrWhiteSpace(line))
            {
                // Only a line matching IsErrorLine becomes firstError; a plain stderr line can
                // still mark the job non-retryable.
                if (firstError is null && ProgressParser.IsErrorLine(line)) firstError = line.Trim();
                if (ProgressParser.IsNonRetryableError(line)) nonRetryable = true;
            }
        }

        process.OutputDataReceived += (_, e) => OnLine(e.Data, isStderr: false);
        process.ErrorDataReceived += (_, e) => OnLine(e.Data, isStderr: true);

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            // On a launch failure the result has code -1, is not retryable and has zero elapsed
            // time.
            fullLog.Dispose();
            return new RenderResult(false, -1, false, $"Failed to launch aerender at {_options.AerenderPath}: {ex.Message}",
                tail.ToString(), fullLogPath, 0);
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        while (!process.HasExited)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));

            // Both tokens kill the tree, but only a job cancel sets cancelledByServer. A shutdown
            // kill falls through to the exit-code checks below.
            if (cancelJob.IsCancellationRequested || shutdown.IsCancellationRequested)
            {
                _log.LogWarning("Cancellation requested — killing aerender tree for job {JobId}", jobId);
                KillTree(process);
                cancelledByServer = cancelJob.IsCancellationRequested;
                break;
            }

            // Any parsed frame resets the clock. For example, with StallTimeoutSeconds 600 and no
            // frame line for 601 s, the job ends with code -2, marked retryable.
            if ((DateTimeOffset.UtcNow - lastProgressAt).TotalSeconds > config.StallTimeoutSeconds)
            {
                _log.LogError("aerender stalled ({Sec}s without progress) — killing job {JobId}", config.StallTimeoutSeconds, jobId);
                KillTree(process);
                await WaitForExitSafe(process);
                return new RenderResult(false, -2, true,
                    $"aerender produced no progress for {config.StallTimeoutSeconds}s (stall timeout)",
                    tail.ToString(), fullLogPath, sw.Elapsed.TotalSeconds);
            }

            if ((DateTimeOffset.UtcNow - lastReportAt).TotalSeconds >= 10)
            {
                lastReportAt = DateTimeOffset.UtcNow;
                // For example, with totalFrames 100, framesDone 25 and frameStart 1001, this sends
                // fraction 0.25, currentFrame 1025 and an ETA for 75 remaining frames. totalFrames
                // 0 yields 0.0, and the fraction is capped at 1.0.
                var fraction = totalFrames > 0 ? Math.Min(1.0, (double)framesDone / totalFrames) : 0.0;
                try
                {
                    // The reader threads add to the tail under logLock, so it is read under it too.
                    string logTail;
                    lock (logLock) logTail = tail.ToString();
                    var report = await _api.ProgressAsync(jobId, machineId, fraction,
                        currentFrame: framesDone > 0 ? frameStart + framesDone - 1 : null,
                        totalFrames: totalFrames,
                        etaSeconds: eta.EstimateSeconds(totalFrames - framesDone),
                        logTail: logTail,
                        ct: shutdown);
                    // The server can only cancel through a progress reply, so cancel is noticed at
                    // most about ten seconds late.
                    if (report?.CancelRequested == true)
                    {
                        _log.LogWarning("Server requested cancel for job {JobId}", jobId);
                        KillTree(process);
                        cancelledByServer = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // This also catches the cancellation ProgressAsync rethrows on shutdown. The
                    // loop continues, and the next pass sees the shutdown token and kills the
                    // tree.
                    _log.LogDebug(ex, "Progress report failed (non-fatal; lease covered by reaper)");
                }
            }
        }

        // Waits for the reader callbacks to drain before the writer is flushed. The flush takes
        // the lock because a callback may still be writing.
        await WaitForExitSafe(process);
        sw.Stop();
        lock (logLock) fullLog.Flush();
        await fullLog.DisposeAsync();

        // A server cancel returns -3 and is not retryable, whatever exit code the killed process
        // left.
        if (cancelledByServer)
            return new RenderResult(false, -3, false, "Cancelled", tail.ToString(), fullLogPath, sw.Elapsed.TotalSeconds);

        var code = process.ExitCode;
        // Success needs both exit code 0 and no error line. Exit code 0 with an error line is a
        // failure reporting code 0, retryable unless a non-retryable line was seen.
        if (code == 0 && firstError is null)
            return new RenderResult(true, 0, true, null, tail.ToString(), fullLogPath, sw.Elapsed.TotalSeconds);

        return new RenderResult(false, code, !nonRetryable,
            firstError ?? $"aerender exited with code {code}", tail.ToString(), fullLogPath, sw.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// Filename prefix shared by the aerender sequence family of an output pattern —
    /// text up to the tool's <c>[####]</c> frame token, e.g. <c>bouncing_ball_01.[0000].tga</c>
    /// → <c>bouncing_ball_01</c>. Used to sweep stale / partially-written outputs so fresh
    /// validation never reads a previous or crashed run's frames. Patterns with no frame
    /// token (e.g. "render.mov") fall back to the file's base name.
    /// </summary>
    internal static string OutputPatternPrefix(string outputPattern)
    {
        var token = outputPattern.IndexOf('[');
        // A pattern with no '[' or one that starts with '[' falls back to the base name, e.g.
        // "render.mov" → "render". Otherwise the text before '[' has its trailing dots trimmed.
        if (token <= 0) return Path.GetFileNameWithoutExtension(outputPattern);
        return outputPattern[..token].TrimEnd('.');
    }

    /// <summary>Ensure the output folder exists and purge prior outputs of the same pattern family.</summary>
    internal static void PrepareOutputDir(string outputDirLocal, string outputPattern)
    {
        Directory.CreateDirectory(outputDirLocal);
        var prefix = OutputPatternPrefix(outputPattern);
        // An empty prefix would match every file in the folder, so nothing is deleted.
        if (string.IsNullOrEmpty(prefix)) return;
        foreach (var stale in Directory.EnumerateFiles(outputDirLocal))
        {
            // Any file whose name starts with the prefix, ignoring case, is removed, not only
            // files of the exact sequence.
            if (!Path.GetFileName(stale).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(stale); } catch { /* in use / locked — left in place */ }
        }
    }

    private static void KillTree(Process process)
    {
        // Killing the whole tree also ends child processes aerender started. Exceptions are
        // swallowed when the process has already exited.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch { /* already gone */ }
    }

    private static async Task WaitForExitSafe(Process process)
    {
        // Gives the process 30 seconds to exit. On timeout or any error, the tree is force-killed
        // once more.
        try { await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token); }
        catch
        {
            try { process.Kill(entireProcessTree: true); } catch { }
        }
    }
}
