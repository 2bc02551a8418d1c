using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace VFXReviewWorker;

/// <summary>
/// Reports that could not be delivered are written one file each into the
/// spool directory. A background task replays them in enqueue order until
/// the API accepts them; each file is deleted after a successful send.
/// Writes are .tmp-then-rename so a crash mid-write cannot leave a
/// half-written file for the replay loop.
/// </summary>
public sealed class ReportSpooler
{
    private readonly ApiClient _api;
    private readonly ILogger<ReportSpooler> _log;
    private readonly string _dir;
    private long _seq;
    private readonly SemaphoreSlim _wake = new(0);

    public ReportSpooler(ApiClient api, ILogger<ReportSpooler> log, string? dir = null)
    {
        _api = api;
        _log = log;
        _dir = dir ?? WorkerOptions.SpoolDir;
        Directory.CreateDirectory(_dir);
    }

    public void Enqueue(string kind, string jobId, Dictionary<string, object?> payload)
    {
        var entry = new SpooledReport { Kind = kind, JobId = jobId, Payload = payload };
        // Ticks + a per-process counter: lexicographic == enqueue order.
        var name = $"{DateTimeOffset.UtcNow.UtcTicks:D20}_{Interlocked.Increment(ref _seq):D6}.json";
        // The .tmp suffix keeps half-written files out of the *.json scans.
        var tmp = Path.Combine(_dir, name + ".tmp");
        var final = Path.Combine(_dir, name);
        File.WriteAllText(tmp, JsonSerializer.Serialize(entry, WorkerOptions.JsonOpts));
        File.Move(tmp, final);
        // Wakes the replay loop before its 5 s poll runs out.
        _wake.Release();
    }

    /// <summary>
    /// Also counts unreadable files until replay drops them.
    /// </summary>
    public bool HasPending => Directory.EnumerateFiles(_dir, "*.json").Any();

    public async Task RunAsync(CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(1);
        while (!ct.IsCancellationRequested)
        {
            // Ordinal order over the zero-padded names replays oldest first. A report that keeps
            // failing is retried before any later one is tried.
            var next = Directory.EnumerateFiles(_dir, "*.json").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            if (next is null)
            {
                // The timeout still picks up files that arrive without a Release.
                try { await _wake.WaitAsync(TimeSpan.FromSeconds(5), ct); } catch (OperationCanceledException) { break; }
                continue;
            }
            bool delivered;
            try
            {
                var json = File.ReadAllText(next);
                var entry = JsonSerializer.Deserialize<SpooledReport>(json, WorkerOptions.JsonOpts);
                if (entry is null || string.IsNullOrEmpty(entry.JobId))
                {
                    _log.LogWarning("Discarding unreadable spool file {File}", next);
                    // Null entries or entries without a job id are deleted as if they had been
                    // sent.
                    delivered = true; // drop it, move on
                }
                else
                    delivered = await _api.SendLifecycleAsync(entry.Kind, entry.JobId, entry.Payload, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (JsonException ex)
            {
                _log.LogWarning(ex, "Discarding unreadable spool file {File}", next);
                delivered = true; // not valid JSON: drop it too, or it blocks every later report
            }
            catch (Exception ex)
            {
                // Any other exception keeps the file and backs off.
                _log.LogWarning(ex, "Spool replay attempt failed for {File}", next);
                delivered = false;
            }

            if (delivered)
            {
                // If the delete fails, the same report is sent again after the backoff.
                try { File.Delete(next); backoff = TimeSpan.FromSeconds(1); } catch { delivered = false; }
            }
            if (!delivered)
            {
                try { await Task.Delay(backoff, ct); } catch (OperationCanceledException) { break; }
                // Waits 1, 2, 4 … 32 s, then 60 s each time; one report sent and deleted resets the
                // wait to 1 s.
                backoff = TimeSpan.FromSeconds(Math.Min(backoff.TotalSeconds * 2, 60));
            }
        }
    }
}
