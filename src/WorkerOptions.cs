using System.Diagnostics;
using System.Text.Json;

namespace VFXReviewWorker;

/// <summary>A manifest path prefix (server/UNC view) and the local folder it is mounted at.</summary>
public sealed class PathMapping
{
    public string From { get; init; } = "";
    public string To { get; init; } = "";
}

/// <summary>
/// The worker's JSON config file (camelCase keys), and the folders the worker keeps beside the
/// program: logs, data, the report spool, scratch and the crash-recovery state file.
/// </summary>
public sealed class WorkerOptions
{
    public static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    public static string DefaultConfigPath => Path.Combine(AppContext.BaseDirectory, "worker.json");
    public static string LogsDir => Path.Combine(AppContext.BaseDirectory, "logs");
    public static string DataDir => Path.Combine(AppContext.BaseDirectory, "data");
    public static string SpoolDir => Path.Combine(DataDir, "spool");
    public static string ScratchDir => Path.Combine(DataDir, "scratch");
    public static string StateFilePath => Path.Combine(DataDir, "current_job.json");

    public required string ServerUrl { get; init; }
    public required string ApiKey { get; init; }
    public string MachineName { get; init; } = Environment.MachineName;
    public string WorkerVersion => typeof(WorkerOptions).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>The configured After Effects version, else aerender's file version where the file exists.</summary>
    public string? AeVersion
    {
        get => field ?? (File.Exists(AerenderPath) ? FileVersionInfo.GetVersionInfo(AerenderPath).FileVersion : null);
        init;
    }

    public string AerenderPath { get; init; } = "";
    public string? AfterFxPath { get; init; }
    public string? PreviewScriptPath { get; init; }
    public string? FfmpegPath { get; init; }
    public string? OiiotoolPath { get; init; }
    public List<PathMapping> PathMappings { get; init; } = new();
    public List<string> PlateSearchRoots { get; init; } = new();

    /// <summary>Reads the config file (null: <see cref="DefaultConfigPath"/>). A missing or bad file throws.</summary>
    public static WorkerOptions Load(string? path)
    {
        path ??= DefaultConfigPath;
        if (!File.Exists(path)) throw new FileNotFoundException($"Config file not found: {path}", path);
        return JsonSerializer.Deserialize<WorkerOptions>(File.ReadAllText(path), JsonOpts)
            ?? throw new InvalidDataException($"Config file is empty: {path}");
    }

    /// <summary>The configured afterFxPath, else AfterFX.com beside aerender.</summary>
    public string ResolveAfterFxPath() => !string.IsNullOrWhiteSpace(AfterFxPath)
        ? AfterFxPath
        : Path.Combine(Path.GetDirectoryName(AerenderPath) ?? "", "AfterFX.com");

    /// <summary>The configured previewScriptPath, else the script shipped beside the program.</summary>
    public string ResolvePreviewScriptPath() => !string.IsNullOrWhiteSpace(PreviewScriptPath)
        ? PreviewScriptPath
        : Path.Combine(AppContext.BaseDirectory, "preview_build.jsx");
}
