using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VFXReviewWorker;

/// <summary>
/// The service loop: registers (retrying until the server answers), pings the version, reconciles a
/// crashed job, replays the report spool, heartbeats with the running job's id, and claims and runs
/// one job at a time. A backend that stops answering is logged and tried again, never fatal.
/// </summary>
public sealed class WorkerService(
    WorkerOptions options,
    ApiClient api,
    ReportSpooler spooler,
    JobExecutor executor,
    ILogger<WorkerService> log) : BackgroundService
{
    private static readonly string[] JobTypes = { "RENDER", "PREVIEW_ONLY", "DELIVERY_BUILD" };
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan IdlePoll = TimeSpan.FromSeconds(5);

    // The running job, read by the heartbeat loop; null while idle.
    private volatile RunningJob? _running;

    private sealed record RunningJob(string Id, CancellationTokenSource Cancel);

    protected override async Task ExecuteAsync(CancellationToken shutdown)
    {
        var registration = await RegisterAsync(shutdown);
        var machineId = registration.MachineId;
        log.LogInformation("Registered as {MachineId} ({Machine}, worker {Version})",
            machineId, options.MachineName, options.WorkerVersion);

        await api.ReportVersionAsync(options, shutdown);
        await executor.ReconcileAsync(machineId, shutdown);

        var spool = spooler.RunAsync(shutdown);
        var heartbeat = HeartbeatLoopAsync(machineId, shutdown);
        try
        {
            while (!shutdown.IsCancellationRequested)
            {
                ClaimedJob? job = null;
                try { job = await api.ClaimAsync(machineId, JobTypes, shutdown); }
                catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { break; }
                catch (Exception ex) { log.LogWarning(ex, "Claim failed; trying again"); }

                if (job is null)
                {
                    await Task.Delay(IdlePoll, shutdown);
                    continue;
                }

                log.LogInformation("Claimed {Type} job {JobId}", job.Type, job.Id);
                using var cancel = new CancellationTokenSource();
                _running = new RunningJob(job.Id, cancel);
                try { await executor.RunAsync(job, machineId, registration.Config, cancel.Token, shutdown); }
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
            try { return await api.RegisterAsync(options, shutdown); }
            catch (Exception ex) when (!shutdown.IsCancellationRequested)
            {
                log.LogWarning(ex, "Registration with {Server} failed; retrying in {Sec}s", options.ServerUrl, RetryDelay.TotalSeconds);
            }
            await Task.Delay(RetryDelay, shutdown);
        }
    }

    private async Task HeartbeatLoopAsync(string machineId, CancellationToken shutdown)
    {
        while (!shutdown.IsCancellationRequested)
        {
            var running = _running;
            try
            {
                var answer = await api.HeartbeatAsync(machineId, running?.Id, shutdown);
                if (answer.CancelRequested && running is not null)
                {
                    log.LogWarning("Heartbeat asks to cancel job {JobId}", running.Id);
                    try { running.Cancel.Cancel(); } catch (ObjectDisposedException) { /* job already ended */ }
                }
            }
            catch (OperationCanceledException) when (shutdown.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogWarning(ex, "Heartbeat failed; trying again"); }

            try { await Task.Delay(HeartbeatInterval, shutdown); }
            catch (OperationCanceledException) { break; }
        }
    }
}
