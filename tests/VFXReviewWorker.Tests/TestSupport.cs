/*
 * Support for the worker tests. TempDir gives each test a disposable scratch folder, and Exr
 * writes minimal EXR headers with a chosen size, channels, compression and timecode. FakeBackend
 * serves HTTP on a loopback port and logs each request. Harness wires the worker classes to that
 * backend and reads the spool folder back as a list of reports. Tests build a Harness, run a
 * stage, then inspect Reports() and Backend.Paths.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

// The worker keeps one state file, scratch folder and log folder beside the program: tests share them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VFXReviewWorker.Tests;

public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("vfxr-test-").FullName;
    public string Sub(string name) => Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName;
    /// <summary>
    /// Delete errors are swallowed, so a file still held open does not fail cleanup.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

/// <summary>Writes EXR headers the way a render does: size, channels, compression, timecode, rate.</summary>
public static class Exr
{
    public static void Write(string path, long timecodeFrames, int width = 1920, int height = 1080,
        string channels = "ABGR", byte compression = 3)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // After the magic number and a 32-bit header word, each attribute is name and type as
        // zero-terminated strings, a byte length, then the value, as Attr writes them.
        w.Write(ExrHeader.Magic);
        w.Write(2);
        void Attr(string name, string type, byte[] value)
        {
            w.Write(Encoding.ASCII.GetBytes(name + "\0" + type + "\0"));
            w.Write(value.Length);
            w.Write(value);
        }
        var chlist = new MemoryStream();
        // Each channel entry is its name, a terminating zero and four 32-bit ints; one more zero
        // byte ends the list.
        foreach (var c in channels)
        {
            chlist.Write(Encoding.ASCII.GetBytes(c + "\0"));
            foreach (var v in new[] { 1, 0, 1, 1 }) chlist.Write(BitConverter.GetBytes(v));
        }
        chlist.WriteByte(0);
        Attr("channels", "chlist", chlist.ToArray());
        Attr("compression", "compression", new[] { compression });
        // The windows are inclusive boxes, so a 1920x1080 frame spans 0,0 to 1919,1079.
        byte[] box = [.. BitConverter.GetBytes(0), .. BitConverter.GetBytes(0), .. BitConverter.GetBytes(width - 1), .. BitConverter.GetBytes(height - 1)];
        Attr("dataWindow", "box2i", box);
        Attr("displayWindow", "box2i", box);
        var tc = Timecode.FromFrames(timecodeFrames, 24);
        // Bcd puts one decimal digit in each nibble, so 12 becomes 0x12.
        static uint Bcd(int v) => (uint)((v / 10) << 4 | v % 10);
        // Hours go in the top byte down to frames in the low byte, followed by four zero bytes;
        // 01:00:00:08 packs as 0x01000008.
        Attr("timeCode", "timecode", [.. BitConverter.GetBytes(Bcd(tc.Hours) << 24 | Bcd(tc.Minutes) << 16 | Bcd(tc.Seconds) << 8 | Bcd(tc.Frames)), 0, 0, 0, 0]);
        Attr("framesPerSecond", "rational", [.. BitConverter.GetBytes(24), .. BitConverter.GetBytes(1)]);
        // A zero byte closes the attribute list.
        w.Write((byte)0);
        w.Write(timecodeFrames);                     // stands in for pixel data, different per frame
        // The trailing count differs per frame, so each file's bytes differ, which the checksum
        // test relies on.
        File.WriteAllBytes(path, ms.ToArray());
    }

    /// <summary>Frames first..last named prefix.NNNN.exr, timecode 01:00:00:00 on frame first.</summary>
    public static void Sequence(string dir, string prefix, int first, int last)
    {
        // Frame first gets 86400, which is 3600 seconds times 24 fps, and each later frame one
        // more, so timecodes run on without gaps.
        for (var f = first; f <= last; f++) Write(System.IO.Path.Combine(dir, $"{prefix}.{f}.exr"), 86400 + f - first);
    }
}

/// <summary>A small HTTP server on loopback that records every request and answers as told.</summary>
public sealed class FakeBackend : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public List<(string Method, string Path, string Body)> Requests { get; } = new();
    /// <summary>Answers a request (method, path); null falls back to 200 "{}" and working presigns.</summary>
    public Func<string, string, (int Status, string Body)?> Respond { get; set; } = (_, _) => null;

    public FakeBackend()
    {
        // Binding port 0 lets the OS pick a free loopback port; the probe is stopped so
        // HttpListener can take that port for its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>
    /// Locks Requests because LoopAsync appends to it from a background task while tests read it.
    /// </summary>
    public List<string> Paths(string method) { lock (Requests) return Requests.Where(r => r.Method == method).Select(r => r.Path).ToList(); }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Dispose closes the listener, which makes GetContextAsync throw and ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var method = ctx.Request.HttpMethod;
            var path = ctx.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add((method, path, body));
            // When Respond gives null, artifact-presign gets an upload URL on this server and a
            // key of "key-" plus the request's kind; everything else gets 200 "{}".
            var (status, text) = Respond(method, path) ?? (path.EndsWith("/artifact-presign")
                ? (200, JsonSerializer.Serialize(new { presignedUrl = Url + "upload/" + Requests.Count, key = "key-" + JsonDocument.Parse(body).RootElement.GetProperty("kind") }))
                : (200, "{}"));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text));
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>The worker's parts joined as Program joins them, on the stand-ins and a fake backend.</summary>
public sealed class Harness : IDisposable
{
    public TempDir Dir { get; } = new();
    public FakeBackend Backend { get; } = new();
    public string SpoolDir => System.IO.Path.Combine(Dir.Path, "spool");

    public static string Stub(string name)
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(System.IO.Path.Combine(dir, "stubs"))) dir = System.IO.Path.GetDirectoryName(dir)!;
        return System.IO.Path.Combine(dir, "stubs", name);
    }

    /// <summary>
    /// ServerUrl points at the backend, so every ApiClient built from these options talks to it;
    /// ffmpeg and the preview script stay null unless given.
    /// </summary>
    public WorkerOptions Options(string? previewScript = null, string? afterFx = null, string? ffmpeg = null) => new()
    {
        FfmpegPath = ffmpeg,
        ServerUrl = Backend.Url,
        ApiKey = "test-key",
        AerenderPath = Stub("aerender"),
        AfterFxPath = afterFx ?? Stub("AfterFX.com"),
        PreviewScriptPath = previewScript,
    };

    public ApiClient Api(WorkerOptions o) => new(o, NullLogger<ApiClient>.Instance);

    public AerenderRunner Runner(WorkerOptions o) => new(o, Api(o), NullLogger<AerenderRunner>.Instance);

    public PreviewStage Preview(WorkerOptions o) => new(o, Runner(o), NullLogger<PreviewStage>.Instance);

    public JobExecutor Executor(WorkerOptions? o = null)
    {
        // One options object and one ApiClient serve all stages and the spooler, whose folder is
        // SpoolDir, the folder Reports reads.
        o ??= Options();
        var api = Api(o);
        return new JobExecutor(o, api, Runner(o), Preview(o),
            new ValidationStage(o, NullLogger<ValidationStage>.Instance),
            new DeliveryStage(o, NullLogger<DeliveryStage>.Instance),
            new ReportSpooler(api, NullLogger<ReportSpooler>.Instance, SpoolDir),
            NullLogger<JobExecutor>.Instance);
    }

    public static ClaimedJob Job(string id, string type, object manifest, string? exportId = null) => new()
    {
        Id = id, Type = type, ExportId = exportId,
        Manifest = JsonSerializer.SerializeToElement(manifest, WorkerOptions.JsonOpts),
    };

    /// <summary>The spooled reports in enqueue order: (kind, payload).</summary>
    public List<(string Kind, JsonElement Payload)> Reports() => Directory.EnumerateFiles(SpoolDir, "*.json")
        .Order(StringComparer.Ordinal)
        .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement)
        .Select(e => (e.GetProperty("kind").GetString()!, e.GetProperty("payload")))
        .ToList();

    /// <summary>
    /// The backend closes first, so its loop stops before the folder is deleted.
    /// </summary>
    public void Dispose() { Backend.Dispose(); Dir.Dispose(); }
}
