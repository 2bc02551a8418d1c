/*
 * Data shapes the worker exchanges as JSON with the server and keeps in local files, read through
 * WorkerOptions.JsonOpts (web defaults, camelCase). Properties absent from the JSON keep their
 * initializers, so strings default to empty and lists to empty lists rather than null. A claimed
 * job keeps its manifest as a raw JsonElement, and the caller picks the typed manifest by the
 * job's Type.
 */
using System.Text.Json;

namespace VFXReviewWorker.Models;

/// <summary>Per-worker settings the server hands out at registration.</summary>
public sealed class ServerConfig
{
    /// <summary>
    /// Defaults when the server omits them: validation on, 600 s stall timeout, sampling every 25
    /// frames, and zero handle frames.
    /// </summary>
    public bool ValidationEnabled { get; init; } = true;
    public int StallTimeoutSeconds { get; init; } = 600;
    public int ValidationSampleEvery { get; init; } = 25;
    public int ValidationHandleFrames { get; init; }
}

public sealed class RegisterResponse
{
    public string MachineId { get; init; } = "";
    public ServerConfig Config { get; init; } = new();
}

public sealed class HeartbeatResponse
{
    /// <summary>The server asks the worker to cancel the job it is running.</summary>
    public bool CancelRequested { get; init; }
}

public sealed class ClaimResponse
{
    /// <summary>
    /// Null means nothing was available to claim; the service loop then waits before polling again.
    /// </summary>
    public ClaimedJob? Job { get; init; }
}

public sealed class ProgressResponse
{
    public bool CancelRequested { get; init; }
}

public sealed class PresignResponse
{
    public string PresignedUrl { get; init; } = "";
    public string Key { get; init; } = "";
}

public sealed class ExportDetailResponse
{
    public ExportDetail? Export { get; init; }
}

public sealed class ExportDetail
{
    public List<ExportRenderJob> RenderJobs { get; init; } = new();
}

public sealed class ExportRenderJob
{
    public string Id { get; init; } = "";
    public string Status { get; init; } = "";
}

/// <summary>A job handed out by the claim call; the manifest's shape depends on <see cref="Type"/>.</summary>
public sealed class ClaimedJob
{
    public string Id { get; init; } = "";
    /// <summary>
    /// The claim call is made with the types "RENDER", "PREVIEW_ONLY" and "DELIVERY_BUILD"; the As…
    /// method the caller uses must match.
    /// </summary>
    public string Type { get; init; } = "";
    public string? ExportId { get; init; }
    /// <summary>
    /// Kept raw so one claim response can carry any of the three manifest shapes.
    /// </summary>
    public JsonElement Manifest { get; init; }

    public RenderManifest AsRenderManifest() => As<RenderManifest>();
    public PreviewManifest AsPreviewManifest() => As<PreviewManifest>();
    public DeliveryManifest AsDeliveryManifest() => As<DeliveryManifest>();

    /// <summary>
    /// A JSON null manifest throws InvalidDataException. A manifest of the wrong shape does not
    /// throw; its fields just keep their defaults.
    /// </summary>
    private T As<T>() => Manifest.Deserialize<T>(WorkerOptions.JsonOpts)
        ?? throw new InvalidDataException($"Job {Id} has no manifest");
}

public sealed class RenderManifest
{
    public string ShotCode { get; init; } = "";
    public string AepPath { get; init; } = "";
    public string CompName { get; init; } = "";
    public int FrameStart { get; init; }
    public int FrameEnd { get; init; }
    /// <summary>
    /// Inclusive range, e.g. 1001 to 1100 gives 100. It is computed, never read from JSON.
    /// </summary>
    public int TotalFrames => FrameEnd - FrameStart + 1;
    public double Fps { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public string OutputDir { get; init; } = "";
    public string OutputPattern { get; init; } = "";
    public string? RenderSettingsTemplate { get; init; }
    public string? OutputModuleTemplate { get; init; }
    public ManifestSource? Source { get; init; }
    public ExpectedOutput? Expected { get; init; }
}

public sealed class ManifestSource
{
    public PlateRef? TimingPlate { get; init; }
    public string? StartSource { get; init; }
    /// <summary>
    /// Null means not given, unlike the server config's HandleFrames, which defaults to 0.
    /// </summary>
    public int? HandleFrames { get; init; }
}

public sealed class PlateRef
{
    public string Path { get; init; } = "";
    public int? FrameStart { get; init; }
}

/// <summary>What the rendered EXRs should be; each unset value skips its check.</summary>
public sealed class ExpectedOutput
{
    public string? BitDepth { get; init; }
    public bool? Alpha { get; init; }
    public string? ExrCompression { get; init; }
    public string? TimecodeStart { get; init; }
}

public sealed class PreviewManifest
{
    public string? ExportId { get; init; }
    public string ShotCode { get; init; } = "";
    public string VersionString { get; init; } = "";
    public string OutputDir { get; init; } = "";
    public string TemplateAep { get; init; } = "";
    public string TemplateComp { get; init; } = "";
    public string? OverlayComp { get; init; }
    public string? LutComp { get; init; }
    public string MovTemplate { get; init; } = "";
    public string Mp4Template { get; init; } = "";
    public string MovOutput { get; init; } = "";
    public string Mp4Output { get; init; } = "";
    public int FrameStart { get; init; }
    public int TotalFrames { get; init; }
    public double Fps { get; init; }
    public string? SlateScopeProp { get; init; }
    public string? SlateSubmissionProp { get; init; }
    public Dictionary<string, string>? Slate { get; init; }
}

/// <summary>The result file the preview build script writes.</summary>
public sealed class PreviewBuildResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// The init accessor turns an explicit JSON null into an empty list, so callers never see null
    /// Warnings.
    /// </summary>
    public List<string> Warnings { get; init => field = value ?? new(); } = new();
    public string? TempAep { get; init; }
    /// <summary>
    /// Left null when the result file omits them.
    /// </summary>
    public int? FrameCount { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
}

public sealed class DeliveryManifest
{
    public string PackageName { get; init; } = "";
    public string PackageDir { get; init; } = "";
    /// <summary>"copy" (the default) or "symlink".</summary>
    public string LinkMode { get; init; } = "copy";
    public List<DeliveryManifestItem> Items { get; init; } = new();
}

public sealed class DeliveryManifestItem
{
    public string ItemId { get; init; } = "";
    public string ShotCode { get; init; } = "";
    /// <summary>The rendered EXR sequence folder, as a server path.</summary>
    public string ExrDir { get; init; } = "";
    public string? MovPath { get; init; }
    /// <summary>
    /// When blank, delivery compares the placed frames against a digest of the source frames
    /// instead.
    /// </summary>
    public string? ExpectedChecksum { get; init; }
}

/// <summary>The crash-recovery record of the job in progress.</summary>
public sealed class CurrentJobState
{
    public string JobId { get; init; } = "";
    public string? ExportId { get; init; }
    public string MachineId { get; init; } = "";
    public string OutputDirLocal { get; init; } = "";
    public DateTimeOffset ClaimedAt { get; init; }
}

public sealed class SpooledReport
{
    public string Kind { get; init; } = "";
    public string JobId { get; init; } = "";
    public Dictionary<string, object?> Payload { get; init; } = new();
}
