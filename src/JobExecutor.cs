/*
 * Runs one claimed job according to its type (a preview build, a delivery package or a render) and
 * turns every outcome into a report queued on the spooler instead of an exception thrown to the
 * caller. Before each kind of work starts, a small JSON state file naming the job is written, and
 * a finally block deletes it, so the file outlives a run only if the process dies mid-job.
 * ReconcileAsync reads that leftover file at startup and queues a retryable failure when the
 * server still shows the job as claimed or running. A successful render is checked for output
 * files, reported complete, then optionally validated in a separate report.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace VFXReviewWorker;

/// <summary>Executes one claimed job to completion and reports the result.</summary>
public sealed class JobExecutor
{
    private readonly WorkerOptions _options;
    private readonly ApiClient _api;
    private readonly AerenderRunner _runner;
    private readonly PreviewStage _preview;
    private readonly ValidationStage _validation;
    private readonly DeliveryStage _delivery;
    private readonly ReportSpooler _spooler;
    private readonly ILogger<JobExecutor> _log;

    public JobExecutor(
        WorkerOptions options,
        ApiClient api,
        AerenderRunner runner,
        PreviewStage preview,
        ValidationStage validation,
        DeliveryStage delivery,
        ReportSpooler spooler,
        ILogger<JobExecutor> log)
    {
        _options = options;
        _api = api;
        _runner = runner;
        _preview = preview;
        _validation = validation;
        _delivery = delivery;
        _spooler = spooler;
        _log = log;
    }

    /// <param name="cancelJob">Fires when the server cancels this job.</param>
    /// <param name="shutdown">Fires when the worker service is stopping.</param>
    public async Task RunAsync(ClaimedJob job, string machineId, ServerConfig config, CancellationToken cancelJob, CancellationToken shutdown)
    {
        // Type strings are compared exactly; any value other than these two falls through to the
        // render path below.
        if (job.Type == "PREVIEW_ONLY")
        {
            await RunPreviewAsync(job, machineId, config, cancelJob, shutdown);
            return;
        }
        if (job.Type == "DELIVERY_BUILD")
        {
            await RunDeliveryAsync(job, machineId, cancelJob, shutdown);
            return;
        }

        var manifest = job.AsRenderManifest();
        var mapper = new PathMapper(_options.PathMappings);
        // This local view of the manifest's output dir is where the render writes, where the
        // output files are counted and where validation looks.
        var outputDirLocal = mapper.Map(manifest.OutputDir);

        // Written before the render starts so that a crash leaves the job id behind for
        // ReconcileAsync; the finally below clears it on every exit from the try, including the
        // early returns.
        WriteState(new CurrentJobState
        {
            JobId = job.Id,
            ExportId = job.ExportId,
            MachineId = machineId,
            OutputDirLocal = outputDirLocal,
            ClaimedAt = DateTimeOffset.UtcNow,
        });

        try
        {
            var result = await _runner.RunAsync(job, manifest, machineId, outputDirLocal, config, cancelJob, shutdown);

            // Always ship the log.
            var logKey = await _api.UploadLogAsync(job.Id, machineId, result.FullLogPath, shutdown);

            if (result.Success)
            {
                // An exit-0 run with no output files is reported as a failure — a false "complete"
                // would skip validation.
                long outBytes = 0;
                var exrFiles = 0;
                // Only top-level files whose names start with this prefix, ignoring case, are
                // counted; three matching 50-byte frames give exrFiles 3 and outBytes 150, while
                // unrelated files in the same folder add nothing.
                var outPrefix = AerenderRunner.OutputPatternPrefix(manifest.OutputPattern);
                try
                {
                    foreach (var f in Directory.EnumerateFiles(outputDirLocal))
                    {
                        if (Path.GetFileName(f).StartsWith(outPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            exrFiles++;
                            outBytes += new FileInfo(f).Length;
                        }
                    }
                }
                catch { /* output dir unreadable — treat as zero files and fail below */ }

                if (exrFiles == 0)
                {
                    _log.LogError("Job {JobId}: aerender exited 0 but no \"{Prefix}*\" files exist in {Dir} — reporting failure",
                        job.Id, outPrefix, outputDirLocal);
                    // Sent as non-retryable with exit code 0, and the log key and tail still go
                    // along so the empty run can be looked into.
                    _spooler.Enqueue("fail", job.Id, new Dictionary<string, object?>
                    {
                        ["machineId"] = machineId,
                        ["stage"] = "RENDER",
                        ["exitCode"] = 0,
                        ["errorMessage"] = $"aerender exited 0 but produced no output files in {outputDirLocal}",
                        ["logTail"] = result.LogTail,
                        ["logFileKey"] = logKey,
                        ["retryable"] = false,
                    });
                    return;
                }

                _log.LogInformation("Job {JobId} complete: {Frames} frames in {Sec:F0}s ({Files} files, {Bytes} bytes)",
                    job.Id, manifest.TotalFrames, result.RenderSeconds, exrFiles, outBytes);

                // Completion is queued before validation starts, so a validation failure arrives
                // as its own later report and never turns this render into a failure;
                // renderSeconds is truncated, so 95.8 becomes 95.
                _spooler.Enqueue("complete-render", job.Id, new Dictionary<string, object?>
                {
                    ["machineId"] = machineId,
                    ["renderSeconds"] = (int)result.RenderSeconds,
                    ["logFileKey"] = logKey,
                    ["logTail"] = result.LogTail,
                    ["exrFileCount"] = exrFiles,
                    ["exrTotalBytes"] = outBytes,
                });

                // Validation receives only the shutdown token, so a server cancel arriving at this
                // point does not interrupt it.
                if (config.ValidationEnabled)
                    await RunValidationAsync(job, manifest, machineId, outputDirLocal, config, shutdown);
                return;
            }

            // Cancellation is recognised only by this exact ErrorMessage text from the runner; it
            // is acknowledged as a failure with retryable false.
            if (result.ErrorMessage == "Cancelled")
            {
                _log.LogInformation("Job {JobId} cancelled — acknowledging", job.Id);
                _spooler.Enqueue("fail", job.Id, new Dictionary<string, object?>
                {
                    ["machineId"] = machineId,
                    ["stage"] = "RENDER",
                    ["errorMessage"] = "Cancelled by server",
                    ["logTail"] = result.LogTail,
                    ["logFileKey"] = logKey,
                    ["retryable"] = false,
                });
                return;
            }

            // Ordinary failures pass the runner's exit code and retryable flag through unchanged.
            _log.LogError("Job {JobId} failed (exit {Exit}, retryable {Retryable}): {Error}",
                job.Id, result.ExitCode, result.Retryable, result.ErrorMessage);
            _spooler.Enqueue("fail", job.Id, new Dictionary<string, object?>
            {
                ["machineId"] = machineId,
                ["stage"] = "RENDER",
                ["exitCode"] = result.ExitCode,
                ["errorMessage"] = result.ErrorMessage,
                ["logTail"] = result.LogTail,
                ["logFileKey"] = logKey,
                ["retryable"] = result.Retryable,
            });
        }
        catch (Exception ex)
        {
            // Exceptions from the runner, the log upload or the enqueues all land here; they are
            // reported as retryable and without a log key or log tail.
            _log.LogError(ex, "Unexpected executor error for job {JobId}", job.Id);
            _spooler.Enqueue("fail", job.Id, new Dictionary<string, object?>
            {
                ["machineId"] = machineId,
                ["stage"] = "RENDER",
                ["errorMessage"] = "Worker exception: " + ex.Message,
                ["retryable"] = true,
            });
        }
        finally
        {
            // Runs on every path, including the early returns, so the state file outlives this
            // call only if the process itself dies.
            ClearState();
        }
    }

    /// <summary>
    /// Builds a delivery package through DeliveryStage and queues one "delivery" report whose ok
    /// flag carries success or failure; this path never queues a "fail" report.
    /// </summary>
    private async Task RunDeliveryAsync(ClaimedJob job, string machineId, CancellationToken cancelJob, CancellationToken shutdown)
    {
        var manifest = job.AsDeliveryManifest();
        // ExportId is null here, so after a crash ReconcileAsync makes no export lookup for this
        // job and discards its state without sending a report.
        WriteState(new CurrentJobState
        {
            JobId = job.Id,
            ExportId = null,
            MachineId = machineId,
            OutputDirLocal = new PathMapper(_options.PathMappings).Map(manifest.PackageDir),
            ClaimedAt = DateTimeOffset.UtcNow,
        });

        try
        {
            var result = await _delivery.RunAsync(job, manifest, machineId, cancelJob, shutdown);
            _log.LogInformation("Delivery {Name}: {Ok} ({Verified}/{Total} shots verified)",
                manifest.PackageName, result.Ok ? "READY" : "FAILED",
                result.Items.Count(i => i.Status == "VERIFIED"), manifest.Items.Count);

            string? reportKey = null;
            if (result.ReportPath != null)
            {
                // The CSV report is uploaded only when the stage produced one; otherwise reportKey
                // stays null in the payload.
                reportKey = await _api.UploadArtifactAsync(job.Id, machineId, "report", result.ReportPath, "text/csv", shutdown);
            }

            // errorMessage is null on success; on failure it joins at most the first five FAILED
            // items as "shot: message" with "; ", so two failures give something like "SH010: x;
            // SH020: y".
            _spooler.Enqueue("delivery", job.Id, new Dictionary<string, object?>
            {
                ["machineId"] = machineId,
                ["ok"] = result.Ok,
                ["rootPath"] = result.PackageDir,
                ["reportKey"] = reportKey,
                ["items"] = result.Items.Select(i => new Dictionary<string, object?>
                {
                    ["itemId"] = i.ItemId,
                    ["status"] = i.Status,
                    ["exrPath"] = i.ExrPath,
                    ["movPath"] = i.MovPath,
                    ["fileCount"] = i.FileCount,
                    ["totalBytes"] = i.TotalBytes,
                    ["checksum"] = i.Checksum,
                    ["linkMode"] = i.LinkMode,
                    ["errorMessage"] = i.ErrorMessage,
                }).ToList(),
                ["manifest"] = new Dictionary<string, object?>
                {
                    ["packageDir"] = result.PackageDir,
                    ["reportPath"] = result.ReportPath,
                    ["files"] = result.Files,
                },
                ["errorMessage"] = result.Ok ? null
                    : string.Join("; ", result.Items.Where(i => i.Status == "FAILED")
                        .Select(i => i.ShotCode + ": " + i.ErrorMessage).Take(5)),
            });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Unexpected delivery error for job {JobId}", job.Id);
            // An exception still produces a delivery report, with ok false and an empty item list.
            _spooler.Enqueue("delivery", job.Id, new Dictionary<string, object?>
            {
                ["machineId"] = machineId,
                ["ok"] = false,
                ["items"] = new List<object>(),
                ["errorMessage"] = "Worker exception: " + ex.Message,
            });
        }
        finally
        {
            ClearState();
        }
    }

    /// <summary>
    /// Runs the validation checks on output that has already been rendered and queues one
    /// "validation" report, holding either the real checks or a single engine_error check.
    /// </summary>
    private async Task RunValidationAsync(ClaimedJob job, RenderManifest manifest, string machineId,
        string outputDirLocal, ServerConfig config, CancellationToken shutdown)
    {
        // Timing starts before the progress call, so validationSeconds covers that request as well
        // as the checks.
        var started = DateTimeOffset.UtcNow;
        try
        {
            // Visible "checking" phase between RENDERING and delivery-ready.
            await _api.ProgressAsync(job.Id, machineId,
                1.0,
                manifest.FrameEnd,
                manifest.TotalFrames,
                0,
                "Validating rendered sequence…",
                shutdown);

            // The synchronous checks run on a thread-pool thread; the shutdown token here only
            // stops the work if it is already cancelled before the work starts, not once it is
            // running.
            var outcome = await Task.Run(() => _validation.Run(manifest, outputDirLocal, config), shutdown);
            var seconds = (DateTimeOffset.UtcNow - started).TotalSeconds;
            // Only checks with Status "FAIL" decide which log line is written; the full list,
            // passes included, is sent either way.
            var failing = outcome.Checks.Where(c => c.Status == "FAIL").Select(c => c.CheckName).ToList();
            if (failing.Count > 0)
                _log.LogWarning("Job {JobId} validation FAILED in {Sec:F1}s: {Checks}",
                    job.Id, seconds, string.Join(", ", failing));
            else
                _log.LogInformation("Job {JobId} validation passed in {Sec:F1}s ({Count} checks, {Files} files)",
                    job.Id, seconds, outcome.Checks.Count, outcome.FileCount);

            // checksumAlgo is a fixed label and is not read from the outcome.
            _spooler.Enqueue("validation", job.Id, new Dictionary<string, object?>
            {
                ["machineId"] = machineId,
                ["checks"] = outcome.Checks,
                ["checksum"] = outcome.Checksum,
                ["checksumAlgo"] = "xxh64",
                ["exrFileCount"] = outcome.FileCount,
                ["exrTotalBytes"] = outcome.TotalBytes,
                ["validationSeconds"] = (int)seconds,
            });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Validation engine error for job {JobId}", job.Id);
            // The fallback report carries only the synthetic failing check, with no checksum, file
            // count or timing fields; a shutdown cancellation thrown above also ends up here.
            _spooler.Enqueue("validation", job.Id, new Dictionary<string, object?>
            {
                ["machineId"] = machineId,
                ["checks"] = new[]
                {
                    ValidationCheck.Fail("engine_error", "validation completes", "worker exception", "The validation engine threw: " + ex.Message, null),
                },
            });
        }
    }

    /// <summary>
    /// Builds a preview through PreviewStage, uploads the MP4 and the optional thumbnail, and
    /// queues a "finalize" report; if the build, the MP4 upload or the code itself fails, it queues
    /// a PREVIEW-stage "fail" report instead.
    /// </summary>
    private async Task RunPreviewAsync(ClaimedJob job, string machineId, ServerConfig config, CancellationToken cancelJob, CancellationToken shutdown)
    {
        var manifest = job.AsPreviewManifest();
        WriteState(new CurrentJobState
        {
            JobId = job.Id,
            ExportId = job.ExportId,
            MachineId = machineId,
            OutputDirLocal = new PathMapper(_options.PathMappings).Map(manifest.OutputDir),
            ClaimedAt = DateTimeOffset.UtcNow,
        });

        try
        {
            var result = await _preview.RunAsync(job, manifest, machineId, config, cancelJob, shutdown);
            if (!result.Success)
            {
                _log.LogError("Preview job {JobId} failed (retryable {Retryable}): {Error}",
                    job.Id, result.Retryable, result.ErrorMessage);
                _spooler.Enqueue("fail", job.Id, new Dictionary<string, object?>
                {
                    ["machineId"] = machineId,
                    ["stage"] = "PREVIEW",
                    ["errorMessage"] = result.ErrorMessage,
                    ["retryable"] = result.Retryable,
                });
                return;
            }

            // Upload artifacts OUTSIDE the preview timing.
            var previewKey = await _api.UploadArtifactAsync(job.Id, machineId, "preview", result.Mp4Path!, "video/mp4", shutdown);
            // A null key from the MP4 upload counts as a failed upload and is reported retryable;
            // the thumbnail upload gets no such check, and a null thumbKey is simply sent.
            if (previewKey == null)
            {
                _spooler.Enqueue("fail", job.Id, new Dictionary<string, object?>
                {
                    ["machineId"] = machineId,
                    ["stage"] = "PREVIEW",
                    ["errorMessage"] = "Preview MP4 upload failed",
                    ["retryable"] = true,
                });
                return;
            }

            string? thumbKey = null;
            if (result.ThumbnailPath != null)
            {
                thumbKey = await _api.UploadArtifactAsync(job.Id, machineId, "thumbnail", result.ThumbnailPath, "image/jpeg", shutdown);
            }

            // Width, height and frame count come from result.Build and are sent as null when it is
            // absent; fps comes from the manifest.
            _spooler.Enqueue("finalize", job.Id, new Dictionary<string, object?>
            {
                ["machineId"] = machineId,
                ["artifacts"] = new Dictionary<string, object?>
                {
                    ["deliveryMovPath"] = manifest.MovOutput,
                    ["previewMovKey"] = previewKey,
                    ["thumbnailKey"] = thumbKey,
                },
                ["renderStats"] = new Dictionary<string, object?>
                {
                    ["previewSeconds"] = (int)result.Seconds,
                },
                ["media"] = new Dictionary<string, object?>
                {
                    ["width"] = result.Build?.Width,
                    ["height"] = result.Build?.Height,
                    ["frameCount"] = result.Build?.FrameCount,
                    ["fps"] = manifest.Fps,
                    ["fileName"] = Path.GetFileName(result.Mp4Path),
                },
            });

            // Scratch cleanup runs only after finalize is queued; the failure returns above skip
            // it.
            CleanScratch(job.Id, result.TempAep);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Unexpected preview error for job {JobId}", job.Id);
            _spooler.Enqueue("fail", job.Id, new Dictionary<string, object?>
            {
                ["machineId"] = machineId,
                ["stage"] = "PREVIEW",
                ["errorMessage"] = "Worker exception: " + ex.Message,
                ["retryable"] = true,
            });
        }
        finally
        {
            ClearState();
        }
    }

    /// <summary>
    /// Deletes the four per-job scratch files in ScratchDir, named by job id, plus the temporary
    /// project when one was made; each delete goes through PreviewStage.TryDelete.
    /// </summary>
    private static void CleanScratch(string jobId, string? tempAep)
    {
        PreviewStage.TryDelete(Path.Combine(WorkerOptions.ScratchDir, $"job_{jobId}_context.json"));
        PreviewStage.TryDelete(Path.Combine(WorkerOptions.ScratchDir, $"job_{jobId}_result.json"));
        PreviewStage.TryDelete(Path.Combine(WorkerOptions.ScratchDir, $"job_{jobId}_run.jsx"));
        PreviewStage.TryDelete(Path.Combine(WorkerOptions.ScratchDir, $"job_{jobId}_thumb.jpg"));
        if (tempAep != null) PreviewStage.TryDelete(tempAep);
    }

    /// <summary>Startup crash-recovery: report any orphaned job as failure(retryable).</summary>
    public async Task ReconcileAsync(string machineId, CancellationToken ct)
    {
        // A missing state file, or one that cannot be read, means there is nothing to reconcile.
        var state = ReadState();
        if (state == null) return;

        _log.LogWarning("Found crash-recovery state for job {JobId} — reconciling", state.JobId);
        try
        {
            ExportDetail? detail = null;
            // With no export id, as after a delivery job, no lookup is made and no report is sent.
            if (!string.IsNullOrEmpty(state.ExportId))
                detail = await _api.GetExportAsync(state.ExportId, ct);

            // Server still lists our job as active → it never heard a completion: report crash-retryable.
            var job = detail?.RenderJobs.FirstOrDefault(j => j.Id == state.JobId);
            // A job missing from the export, or in any status other than CLAIMED or RUNNING, gives
            // false, so a job the server has already moved on from is not reported again.
            var wasOurs = job?.Status is "CLAIMED" or "RUNNING";
            if (wasOurs)
            {
                _log.LogWarning("Server still shows job {JobId} as ours — reporting crash for requeue", state.JobId);
                _spooler.Enqueue("fail", state.JobId, new Dictionary<string, object?>
                {
                    ["machineId"] = machineId,
                    ["stage"] = "RENDER",
                    ["errorMessage"] = "Worker restarted mid-render (crash/power loss); never resuming a partial render",
                    ["retryable"] = true,
                });
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Reconcile failed for job {JobId}; discarding local state (reaper covers the lease)", state.JobId);
        }
        // The state is cleared whether the lookup threw or not and whether a report was queued or
        // not, so one leftover file is reconciled at most once.
        ClearState();
    }

    /// <summary>
    /// Overwrites the single state file after creating DataDir; because there is only one file,
    /// only the most recently written job is tracked.
    /// </summary>
    private static void WriteState(CurrentJobState state)
    {
        Directory.CreateDirectory(WorkerOptions.DataDir);
        File.WriteAllText(WorkerOptions.StateFilePath, JsonSerializer.Serialize(state, WorkerOptions.JsonOpts));
    }

    /// <summary>
    /// Returns null both for a missing file and for unreadable or malformed JSON, so a corrupt file
    /// is treated as no state.
    /// </summary>
    private static CurrentJobState? ReadState()
    {
        try
        {
            if (!File.Exists(WorkerOptions.StateFilePath)) return null;
            return JsonSerializer.Deserialize<CurrentJobState>(File.ReadAllText(WorkerOptions.StateFilePath), WorkerOptions.JsonOpts);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Errors are ignored, so a failed delete leaves the file in place for the next ReconcileAsync.
    /// </summary>
    private static void ClearState()
    {
        try { File.Delete(WorkerOptions.StateFilePath); } catch { /* best effort */ }
    }
}
