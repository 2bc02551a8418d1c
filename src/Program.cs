/*
 * Picks one of three modes from the command line: a validate command, a preflight check, or a
 * long-running host that registers the worker's components as singletons and runs WorkerService as
 * a Windows service. The first argument not starting with '-' goes to the check or to options
 * loading.
 */
using System.Net.Http.Json;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
namespace VFXReviewWorker;

class Program {
    static async Task<int> Main(string[] args) {
        // --validate is tested first, so it wins when both flags appear; matching ignores case.
        if (args.Any(a => a.Equals("--validate", StringComparison.OrdinalIgnoreCase)))
            return ValidateCommand.Run(args);
        // Null when every argument starts with '-', e.g. ["--check"] gives null.
        var positional = args.FirstOrDefault(a => !a.StartsWith('-'));
        if (args.Any(a => a.Equals("--check", StringComparison.OrdinalIgnoreCase))) {
            return await Preflight.RunAsync(positional);
        }
        var opts = WorkerOptions.Load(positional);

        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(o => o.ServiceName = "VFXReviewRenderWorker");
        builder.Logging.AddProvider(new FileLoggerProvider());
        builder.Services.AddSingleton(opts);
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<ReportSpooler>();
        builder.Services.AddSingleton<AerenderRunner>();
        builder.Services.AddSingleton<PreviewStage>();
        builder.Services.AddSingleton<ValidationStage>();
        builder.Services.AddSingleton<DeliveryStage>();
        builder.Services.AddSingleton<JobExecutor>();
        builder.Services.AddHostedService<WorkerService>();

        // RunAsync returns only after the host stops, so 0 is reported for any shutdown that does
        // not throw.
        await builder.Build().RunAsync();
        return 0;
    }
}

public sealed record RenderResult(bool Success, int ExitCode, bool Retryable,
    string? ErrorMessage, string LogTail, string FullLogPath, double RenderSeconds);
