using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace VFXReviewWorker;

/// <summary>
/// Worker-host → backend client, authenticated by an API key sent as a Bearer token.
/// </summary>
public sealed class ApiClient
{
    private static readonly JsonSerializerOptions Json = WorkerOptions.JsonOpts;
    private readonly HttpClient _http;
    private readonly ILogger<ApiClient> _log;

    public ApiClient(WorkerOptions options, ILogger<ApiClient> log)
    {
        _log = log;
        // The trailing slash matters: without it a server URL ending in "/base" would lose that
        // segment when relative paths like "api/ext/..." are resolved. The 30-second timeout
        // covers every backend call, so long uploads go through their own client.
        _http = new HttpClient
        {
            BaseAddress = new Uri(options.ServerUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
        // Set once on the default headers, so every call through _http carries the key, but the
        // separate presigned-upload client never does.
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", options.ApiKey);
    }

    /// <summary>POST /api/ext/workers/register — sends the machine identity, versions,
    /// the concurrent-job limit and the FFmpeg/OIIO availability flags.</summary>
    public async Task<RegisterResponse> RegisterAsync(WorkerOptions o, CancellationToken ct)
    {
        // Each flag is true only when that tool's path is configured.
        var caps = new
        {
            ffmpegAccel = o.FfmpegPath != null,
            oiioAccel = o.OiiotoolPath != null,
        };
        // The concurrent-job limit is fixed at 1 here, whatever the options say.
        var resp = await _http.PostAsJsonAsync("api/ext/workers/register",
            new { machineName = o.MachineName, hostname = System.Net.Dns.GetHostName(),
                  workerVersion = o.WorkerVersion, aeVersion = o.AeVersion,
                  capacity = new { maxConcurrentJobs = 1, capabilities = caps } }, Json, ct);
        // A failed registration throws HttpRequestException to the caller; nothing is retried
        // here.
        resp.EnsureSuccessStatusCode();
        var r = await resp.Content.ReadFromJsonAsync<RegisterResponse>(Json, ct);
        return r!;
    }

    /// <summary>POST heartbeat. Reports DiskFreeGb of the system volume and the running
    /// job id; cpu and ram are sent empty.</summary>
    public async Task<HeartbeatResponse> HeartbeatAsync(string machineId, string? currentJobId, CancellationToken ct)
    {
        // cpu and ram are sent as explicit nulls, and DiskFreeGb is null when the system volume
        // can't be read.
        var resp = await _http.PostAsJsonAsync($"api/ext/workers/{machineId}/heartbeat",
            new { cpu = (double?)null, ram = (double?)null, DiskFreeGb = GetDiskFreeGb(),
                  currentJobId }, Json, ct);
        resp.EnsureSuccessStatusCode();
        var r = await resp.Content.ReadFromJsonAsync<HeartbeatResponse>(Json, ct);
        return r!;
    }

    /// <summary>POST claim for the given job types. 204 → null (no work).</summary>
    public async Task<ClaimedJob?> ClaimAsync(string machineId, string[] types, CancellationToken ct)
    {
        var resp = await _http.PostAsJsonAsync("api/ext/render/jobs/claim",
            new { machineId, types }, Json, ct);
        // 204 is itself a success code, so it must be checked before EnsureSuccessStatusCode, or
        // the empty body would reach the JSON read.
        if (resp.StatusCode == System.Net.HttpStatusCode.NoContent) return null;
        resp.EnsureSuccessStatusCode();
        var r = await resp.Content.ReadFromJsonAsync<ClaimResponse>(Json, ct);
        // A success body that is null or has no job also yields null, which looks the same as no
        // work.
        return r?.Job;
    }

    /// <summary>PATCH progress. Best-effort: a lost report is covered by the lease/reaper,
    /// so a failure here must never abort the render — callers catch and continue.</summary>
    public async Task<ProgressResponse?> ProgressAsync(string jobId, string machineId, double progress,
        int? currentFrame, int? totalFrames, int? etaSeconds, string? logTail, CancellationToken ct)
    {
        // Every failure except caller-requested cancellation becomes null, so the render loop
        // never aborts on a report.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Patch, $"api/ext/render/jobs/{jobId}/progress");
            req.Content = JsonContent.Create(new
            {
                machineId,
                progress,
                currentFrame,
                totalFrames,
                etaSeconds,
                logTail
            }, options: Json);
            var resp = await _http.SendAsync(req, ct);
            // Any non-success status is treated as "no answer", which also means no cancel request
            // is seen.
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadFromJsonAsync<ProgressResponse>(Json, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The when-filter matters: HttpClient's own timeout also throws
            // OperationCanceledException but leaves ct uncancelled, so that case is logged and
            // swallowed below.
            throw; // shutdown — let the loop's cancellation handling take it
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Progress report failed for job {JobId} (non-fatal)", jobId);
            return null;
        }
    }

    /// <summary>
    /// Lifecycle reports — /fail, /complete-render, /validation, /delivery, /finalize.
    /// Returns true when the report needs no retry: success, or a permanent rejection
    /// (404/409). Any other status returns false so the caller retries.
    /// </summary>
    public async Task<bool> SendLifecycleAsync(string kind, string jobId,
        Dictionary<string, object?> payload, CancellationToken ct)
    {
        // An unknown kind throws before any request is sent; each known kind maps to its own
        // endpoint.
        var path = kind switch
        {
            "fail" => $"api/ext/render/jobs/{jobId}/fail",
            "complete-render" => $"api/ext/render/jobs/{jobId}/complete-render",
            "validation" => $"api/ext/render/jobs/{jobId}/validation",
            "delivery" => $"api/ext/render/jobs/{jobId}/delivery",
            "finalize" => $"api/ext/render/jobs/{jobId}/finalize",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "unknown lifecycle report kind"),
        };
        var resp = await _http.PostAsJsonAsync(path, payload, Json, ct);
        if (resp.IsSuccessStatusCode)
            return true;
        // 404 and 409 return true so the caller stops retrying a report the server will never
        // accept; the body is logged for diagnosis.
        if (resp.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Conflict)
        {
            _log.LogWarning("Server permanently rejected {Kind} for job {JobId}: {Status} {Body}",
                kind, jobId, (int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));
            return true;
        }
        // Every other status, 5xx and 401 included, asks for a retry. Network errors and timeouts
        // are not caught here and propagate to the caller.
        _log.LogWarning("Lifecycle report {Kind} for {JobId} failed with {Status}; will retry", kind, jobId, (int)resp.StatusCode);
        return false;
    }

    /// <summary>
    /// Upload one artifact via the server-issued presigned URL (never hardcoded).
    /// Returns the object key on success, null on any failure (caller decides fail/retry).
    /// </summary>
    public async Task<string?> UploadArtifactAsync(string jobId, string machineId,
        string kind, string filePath, string contentType, CancellationToken ct)
    {
        try
        {
            // The file is checked before presigning, so no upload slot is requested for a file
            // that isn't there.
            if (!File.Exists(filePath))
            {
                _log.LogWarning("Artifact {Kind} not found at {Path}", kind, filePath);
                return null;
            }
            var presignResp = await _http.PostAsJsonAsync(
                $"api/ext/render/jobs/{jobId}/artifact-presign",
                new { machineId, kind, fileName = Path.GetFileName(filePath), contentType }, Json, ct);
            if (!presignResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Presign for {Kind} failed: {Status}", kind, (int)presignResp.StatusCode);
                return null;
            }
            var presign = await presignResp.Content.ReadFromJsonAsync<PresignResponse>(Json, ct);
            if (presign is null) return null;
            // This is a separate, per-call client: a 30-minute timeout for large outputs, and no
            // Bearer header sent to the presigned host.
            using var upload = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            await using var stream = File.OpenRead(filePath);
            var content = new StreamContent(stream);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The body is the raw file bytes under the given content type, sent to the URL the
            // server returned.
            var putResp = await upload.PutAsync(presign.PresignedUrl, content, ct);
            if (!putResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Upload of {Kind} failed: {Status}", kind, (int)putResp.StatusCode);
                return null;
            }
            // The server-issued object key is returned, not the local path.
            return presign.Key;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Artifact upload ({Kind}) failed for job {JobId}", kind, jobId);
            return null;
        }
    }

    /// <summary>
    /// Logs always go up as kind "log" with text/plain.
    /// </summary>
    public Task<string?> UploadLogAsync(string jobId, string machineId, string logFilePath, CancellationToken ct)
        => UploadArtifactAsync(jobId, machineId, "log", logFilePath, "text/plain", ct);

    /// <summary>
    /// Report this worker host's versions: the detected AE version and aerender path,
    /// FFmpeg presence and the plate search roots. Best-effort, never throws.
    /// </summary>
    public async Task ReportVersionAsync(WorkerOptions o, CancellationToken ct)
    {
        try
        {
            // The response status is ignored; only thrown exceptions reach the catch. The hostname
            // field is sent as "<OS version> (<DNS host name>)".
            await _http.PostAsJsonAsync("api/ext/tools/ping", new
            {
                source = "RENDER_WORKER",
                machine = o.MachineName,
                version = o.WorkerVersion,
                user = Environment.UserName,
                hostname = Environment.OSVersion.VersionString + " (" + System.Net.Dns.GetHostName() + ")",
                extra = new
                {
                    aeVersion = o.AeVersion,
                    aerenderPath = o.AerenderPath,
                    ffmpegDetected = o.FfmpegPath != null,
                    scanRoots = o.PlateSearchRoots
                }
            }, Json, ct);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Version ping failed (non-fatal)");
        }
    }

    /// <summary>GET /api/ext/exports/{id} — delivery restart validation.</summary>
    public async Task<ExportDetail?> GetExportAsync(string exportId, CancellationToken ct)
    {
        var resp = await _http.GetAsync($"api/ext/exports/{exportId}", ct);
        // Any non-success status, 404 included, comes back as null.
        if (!resp.IsSuccessStatusCode) return null;
        var r = await resp.Content.ReadFromJsonAsync<ExportDetailResponse>(Json, ct);
        return r?.Export;
    }

    private static double? GetDiskFreeGb()
    {
        try
        {
            // Report free space of the system volume.
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (root is null) return null;
            var d = new DriveInfo(root);
            // Divides by 2^30, so the value is GiB rounded to one decimal, e.g. 53,687,091,200
            // bytes → 50.0.
            return Math.Round(d.AvailableFreeSpace / 1_073_741_824.0, 1);
        }
        catch { return null; }
    }
}
