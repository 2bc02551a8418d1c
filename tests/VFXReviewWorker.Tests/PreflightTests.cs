/*
 * Runs the preflight check against config files written to a temporary folder, asserting its exit
 * code (0 pass, 1 fail) and the lines it prints.
 */
using System.Text.Json;

namespace VFXReviewWorker.Tests;

public class PreflightTests
{
    /// <summary>
    /// Blocks on the check and returns its exit code together with the captured output text.
    /// </summary>
    private static (int Code, string Output) Check(string? config) =>
        ValidationTests.Capture(() => Preflight.RunAsync(config).GetAwaiter().GetResult());

    private static string Config(TempDir tmp, string serverUrl, string aerender) {
        var path = Path.Combine(tmp.Path, "worker.json");
        // camelCase keys as WorkerOptions.Load reads them, with only the three fields the tests
        // vary.
        File.WriteAllText(path, JsonSerializer.Serialize(new { serverUrl, apiKey = "k", aerenderPath = aerender }));
        return path;
    }

    [Fact]
    public void Check_fails_on_a_missing_aerender_and_an_unreachable_server()
    {
        using var tmp = new TempDir();
        // A loopback port the test expects to refuse, plus an aerender path that was never
        // created, so both checks fail.
        var (code, output) = Check(Config(tmp, "http://127.0.0.1:9", Path.Combine(tmp.Path, "aerender")));
        Assert.Equal(1, code);
        Assert.Contains("[FAIL] aerender.exe", output);
        Assert.Contains("[FAIL] cannot reach http://127.0.0.1:9", output);
    }

    [Fact]
    public void Check_passes_with_the_stand_ins_and_reports_a_rejected_key()
    {
        using var tmp = new TempDir();
        using var backend = new FakeBackend();
        var config = Config(tmp, backend.Url, Harness.Stub("aerender"));
        var (code, output) = Check(config);
        Assert.Equal(0, code);
        Assert.Contains("[ok ] preview script", output);
        Assert.Contains("[ok ] AfterFX.com", output);

        // Every later request gets 401, so the same config now fails on the key check alone.
        backend.Respond = (_, _) => (401, "{}");
        (code, output) = Check(config);
        Assert.Equal(1, code);
        Assert.Contains("API key was rejected (401)", output);
    }

    [Fact]
    public void Check_without_a_config_file_cannot_continue()
    {
        using var tmp = new TempDir();
        var (code, output) = Check(Path.Combine(tmp.Path, "missing.json"));
        Assert.Equal(1, code);
        Assert.Contains("Cannot continue without a config file", output);

        // Parses as JSON but lacks the required serverUrl, which System.Text.Json rejects for a
        // required member, so the check still exits 1.
        File.WriteAllText(Path.Combine(tmp.Path, "bad.json"), "{ \"apiKey\": \"k\" }");
        Assert.Equal(1, Check(Path.Combine(tmp.Path, "bad.json")).Code);
    }
}
