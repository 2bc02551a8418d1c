/*
 * Checks a worker install from the console: it loads the config, confirms that the configured
 * executables, script and mapped folders exist, then calls the server with the API key. Each check
 * prints an ok or FAIL line through Report, and the results are folded into one flag that becomes
 * the exit code, 0 when every counted check passes and 1 otherwise. A config that fails to load
 * ends the run at once with 1, and the ffmpeg check is printed but never counted.
 */
namespace VFXReviewWorker;

public static class Preflight
{
    public static async Task<int> RunAsync(string? configPath)
    {
        var ok = true;
        Console.WriteLine("VFXReview RenderWorker preflight");
        Console.WriteLine();

        WorkerOptions options;
        try
        {
            options = WorkerOptions.Load(configPath);
            // Reaching this line means loading succeeded, so this report always passes and leaves
            // ok unchanged.
            ok &= Report("config file", configPath ?? WorkerOptions.DefaultConfigPath, true);
        }
        catch (Exception ex)
        {
            // No further checks are possible without options, hence the immediate exit code 1.
            Report("config file", configPath ?? WorkerOptions.DefaultConfigPath, false, ex.Message);
            Console.WriteLine();
            Console.WriteLine("Cannot continue without a config file. See RenderWorker/README.md.");
            return 1;
        }

        Console.WriteLine($"  worker version : {options.WorkerVersion}");
        Console.WriteLine($"  machine name   : {options.MachineName}");
        Console.WriteLine($"  server         : {options.ServerUrl}");
        // Only whether a key is present is shown, never its value.
        Console.WriteLine($"  api key        : {(string.IsNullOrWhiteSpace(options.ApiKey) ? "(missing)" : "set")}");
        Console.WriteLine();

        ok &= Report("aerender.exe", options.AerenderPath, File.Exists(options.AerenderPath));

        var afterFx = options.ResolveAfterFxPath();
        // Counted toward the result even though the note marks it as preview-only, so a machine
        // without it fails preflight.
        ok &= Report("AfterFX.com", afterFx, File.Exists(afterFx), "needed for preview builds only");

        var previewScript = options.ResolvePreviewScriptPath();
        ok &= Report("preview script", previewScript, File.Exists(previewScript), "needed for preview builds only");

        // The ffmpeg result is discarded, so a missing ffmpeg prints FAIL without changing the
        // exit code.
        if (!string.IsNullOrWhiteSpace(options.FfmpegPath))
            Report("ffmpeg", options.FfmpegPath, File.Exists(options.FfmpegPath), "optional — thumbnails are skipped without it");
        else
            Console.WriteLine("  [ - ] ffmpeg           not configured (thumbnails will be skipped)");

        Console.WriteLine();

        // Having no mappings is only a warning, but every configured target folder must exist for
        // the run to pass.
        if (options.PathMappings.Count == 0)
            Console.WriteLine("  [ ! ] no pathMappings configured — manifest UNC paths will be used as-is");
        foreach (var m in options.PathMappings)
        {
            var exists = Directory.Exists(m.To);
            Report($"path map {m.From}", m.To, exists, "target must be reachable from this machine");
            ok &= exists;
        }
        Console.WriteLine();

        try
        {
            // Trimming and then re-adding one slash keeps the base URL's last path segment when
            // the relative path is resolved against it, so a base ending in /vfx gives
            // /vfx/api/ext/projects.
            using var http = new HttpClient
            {
                BaseAddress = new Uri(options.ServerUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(15),
            };
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", options.ApiKey);
            // Any success status counts as reachable with an accepted key; 401 gets its own
            // message, and any other status, a network error or the 15-second timeout fails the
            // check.
            var resp = await http.GetAsync("api/ext/projects");
            if (resp.IsSuccessStatusCode)
                Console.WriteLine("  [ok ] server reachable and API key accepted");
            else if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            { Console.WriteLine("  [FAIL] server reachable but API key was rejected (401)"); ok = false; }
            else
            { Console.WriteLine($"  [FAIL] server responded {(int)resp.StatusCode}"); ok = false; }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"  [FAIL] cannot reach {options.ServerUrl}: {ex.Message}");
            ok = false;
        }

        Console.WriteLine();
        Console.WriteLine(ok ? "All checks passed — safe to install the service." : "One or more checks FAILED — fix the above before installing.");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Prints the label left-aligned in 16 characters followed by the path, adds the note only on
    /// failure, and returns the pass flag so callers can fold it into ok.
    /// </summary>
    private static bool Report(string label, string path, bool exists, string? note = null)
    {
        var mark = exists ? "ok " : "FAIL";
        Console.WriteLine($"  [{mark}] {label,-16} {path}");
        if (!exists && note != null) Console.WriteLine($"         ({note})");
        return exists;
    }
}
