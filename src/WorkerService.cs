/*
 * Drives the worker's life: registration retried until it succeeds, then a version report and
 * reconciliation once, then spool replay and heartbeat as background loops alongside a
 * claim-and-run loop. The claim loop runs one job at a time and publishes it in the volatile
 * _running field. The heartbeat loop reads that field to send the job id and to trip the job's own
 * cancellation source when the server asks. On shutdown, all loops end and the finally waits for
 * the spool and heartbeat tasks.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VFXReviewWorker;

/// <summary>
/// The service loop: registers (retrying until the server answers), pings the version, reconciles a
/// crashed job, replays the report spool, heartbeats with the running job's id, and claims and runs
/// one job at a time. A backend that stops answering is logged and tried again, never fatal.
/// </summary>
public sealed class WorkerService : BackgroundService
{
    private readonly WorkerOptions _options;
    private readonly ApiClient _api;
    private readonly ReportSpooler _spooler;
    private readonly JobExecutor _executor;
    private readonly ILogger<WorkerService> _log;

    /// <summary>
    /// Offered on every claim call; the server hands out only these types.
    /// </summary>
    private static readonly string[] JobTypes = { "RENDER", "PREVIEW_ONLY", "DELIVERY_BUILD" };
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A server cancel request reaches a running job at best on the next heartbeat, within about 15
    /// s plus the call's time.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan IdlePoll = TimeSpan.FromSeconds(5);

    // The running job, read by the heartbeat loop; null while idle.
    private volatile RunningJob? _running;

    /// <summary>
    /// Pairs the id with that job's own token source, so a heartbeat cancel stops only this job and
    /// not the worker.
    /// </summary>
    private sealed record RunningJob(string Id, CancellationTokenSource Cancel);

    public WorkerService(WorkerOptions options, ApiClient api, ReportSpooler spooler, JobExecutor executor, ILogger<WorkerService> log)
    {
        _options = options;
        _api = api;
        _spooler = spooler;
        _executor = executor;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken shutdown)
    {
        var registration = await RegisterAsync(shutdown);
        var machineId = registration.MachineId;
        _log.LogInformation("Registered as {MachineId} ({Machine}, worker {Version})",
            machineId, _options.MachineName, _options.WorkerVersion);

        // Both calls are awaited once, without the retry used for registration; an exception from
        // either leaves ExecuteAsync before the loops start.
        await _api.ReportVersionAsync(_options, shutdown);
        await _executor.ReconcileAsync(machineId, shutdown);

        // Started unawaited so they run alongside the claim loop.
        var spool = _spooler.RunAsync(shutdown);
        var heartbeat = HeartbeatLoopAsync(machineId, shutdown);
        try
        {
            while (!shutdown.IsCancellationRequested)
            {
                ClaimedJob? job = null;
                // Only a cancellation caused by shutdown ends the loop. Any other exception is
                // logged and leaves job null, so the loop idles and claims again.
                try { job = await _api.ClaimAsync(machineId, JobTypes, shutdown); }
                catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { break; }
                catch (Exception ex) { _log.LogWarning(ex, "Claim failed; trying again"); }

                if (job is null)
                {
                    await Task.Delay(IdlePoll, shutdown);
                    continue;
                }

                _log.LogInformation("Claimed {Type} job {JobId}", job.Type, job.Id);
                // A fresh source per job, disposed when the iteration ends.
                using var cancel = new CancellationTokenSource();
                // Set before the run and cleared in finally even if RunAsync throws. An exception
                // from RunAsync still leaves the while loop.
                _running = new RunningJob(job.Id, cancel);
                try { await _executor.RunAsync(job, machineId, registration.Config, cancel.Token, shutdown); }
                finally { _running = null; }
            }
        }
        finally
        {
            await Task.WhenAll(spool, heartbeat);
        }
    }

    private async Task<RegisterResponse> RegisterAsync(CancellationToken shutdown)
    {
        while (true)
        {
            // Errors are retried only while no shutdown is requested. The retry delay throws on
            // shutdown, which ends registration.
            try { return await _api.RegisterAsync(_options, shutdown); }
            catch (Exception ex) when (!shutdown.IsCancellationRequested)
            {
                _log.LogWarning(ex, "Registration with {Server} failed; retrying in {Sec}s", _options.ServerUrl, RetryDelay.TotalSeconds);
            }
            await Task.Delay(RetryDelay, shutdown);
        }
    }

    private async Task HeartbeatLoopAsync(string machineId, CancellationToken shutdown)
    {
        while (!shutdown.IsCancellationRequested)
        {
            // Read once, so the id sent and the job cancelled are the same even if _running
            // changes during the call.
            var running = _running;
            try
            {
                var answer = await _api.HeartbeatAsync(machineId, running?.Id, shutdown);
                if (answer.CancelRequested && running is not null)
                {
                    _log.LogWarning("Heartbeat asks to cancel job {JobId}", running.Id);
                    // The job may have finished and disposed its source between the snapshot and
                    // this call.
                    try { running.Cancel.Cancel(); } catch (ObjectDisposedException) { /* job already ended */ }
                }
            }
            catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogWarning(ex, "Heartbeat failed; trying again"); }

            // Shutdown during the wait ends the loop quietly instead of throwing.
            try { await Task.Delay(HeartbeatInterval, shutdown); }
            catch (OperationCanceledException) { break; }
        }
    }
}
