/*
 * Runs as a Windows service or as a console app, and keeps a bundled Python engine running in a
 * child process. The background loop starts the engine and waits for it to exit. After each exit
 * it waits 10 seconds and starts it again. On shutdown, StopAsync writes the stop file, whose path
 * the child receives through its environment. It then waits up to 14 minutes before killing the
 * process tree.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

internal class Program
{
    private static void Main(string[] args)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = WindowsServiceHelpers.IsWindowsService() ? AppContext.BaseDirectory : null,
        });

        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "IxvotixEngine";
        });
        builder.Services.Configure<HostOptions>(options =>
        {
            // The 15 minutes leave room for the 14-minute wait in StopAsync before the host gives
            // up.
            options.ShutdownTimeout = TimeSpan.FromMinutes(15);
        });
        builder.Services.AddHostedService<EngineProcess>();

        builder.Build().Run();
    }
}

internal sealed class EngineProcess(ILogger<EngineProcess> log) : BackgroundService
{
    private static readonly string Root = AppContext.BaseDirectory;
    private static readonly string StopFile = Path.Combine(Root, "data", "engine.stop");
    private Process? process;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StopFile)!);
        while (!stoppingToken.IsCancellationRequested)
        {
            process = Process.Start(StartInfo()) ?? throw new InvalidOperationException("Python did not start");
            log.LogInformation("ExecutionEngine started (process {Id})", process.Id);
            try
            {
                await process.WaitForExitAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // When the host cancels, the child may still be running; StopAsync handles it.
                break;
            }
            log.LogWarning("ExecutionEngine exited with code {Code}; restart in 10 seconds", process.ExitCode);
            // ContinueWith swallows the cancellation, so an early end of the delay falls through
            // to the loop test instead of throwing.
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken).ContinueWith(_ => { });
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // A local copy keeps the checks and waits on one process even if the field changes.
        Process? running = process;
        if (running != null && !running.HasExited)
        {
            await File.WriteAllTextAsync(StopFile, "stop", CancellationToken.None);
            using CancellationTokenSource limit = new(TimeSpan.FromMinutes(14));
            try
            {
                await running.WaitForExitAsync(limit.Token);
            }
            catch (OperationCanceledException)
            {
                log.LogWarning("ExecutionEngine did not stop in time; it is ended");
                // The whole tree is killed, so any children the engine started end as well.
                running.Kill(entireProcessTree: true);
            }
        }
        await base.StopAsync(cancellationToken);
    }

    private static ProcessStartInfo StartInfo()
    {
        ProcessStartInfo info = new()
        {
            FileName = Path.Combine(Root, "python", "python.exe"),
            Arguments = "-B -m ExecutionEngine.Shell",
            WorkingDirectory = Root,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        info.Environment["IXVOTIX_STOP_FILE"] = StopFile;
        info.Environment["IXVOTIX_MODEL_ROOT"] = Root;
        info.Environment["PYTHONUNBUFFERED"] = "1";
        info.Environment["PYTHONUTF8"] = "1";
        // Environment starts as a copy of this process's variables, so a port set there is kept;
        // otherwise 8766 is used.
        if (!info.Environment.ContainsKey("IXVOTIX_ENGINE_API_PORT"))
        {
            info.Environment["IXVOTIX_ENGINE_API_PORT"] = "8766";
        }
        return info;
    }
}
