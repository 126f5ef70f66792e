using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

public static class Program
{
    public static void Main(string[] args)
    {
        var arguments = ServerStartupArguments.Parse(args);
        if (arguments.JsonConsole)
            ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
        var settings = new GlobalAppSettings(arguments.SettingsFile);
        // Key and IV are loaded before the web host is built or started.
        CipherKeyLoader.LoadKey();
        CipherKeyLoader.LoadIv();

        var fileLoggerWriter = new FileLoggerWriter(settings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(fileLoggerWriter);
        var appTime = Stopwatch.StartNew();
        var controller = new WebHostController(settings, fileLoggerWriter, () => appTime.Elapsed);

        // A non-interactive process on Windows runs as a service; ServiceBase.Run blocks until the
        // service stops.
        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            HostEnvironment.Type = HostEnvironmentType.WindowsService;
            WindowsServiceHelper.Initialize(settings);
            ServiceBase.Run(new WebHostService(controller));
            return;
        }

        var stopReason = new TaskCompletionSource<string>();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling keeps the process alive, so Stop and Shutdown below still run; SIGTERM is
            // handled the same way.
            e.Cancel = true;
            // TrySetResult lets the first signal give the reason and ignores any later one.
            stopReason.TrySetResult("Ctrl+C");
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stopReason.TrySetResult("SIGTERM");
        });

        var url = controller.Initialize<Startup>(arguments, [], start: true);
        ConsoleWriter.Info("Listening on " + url);
        // Blocks the main thread until Ctrl+C or SIGTERM arrives.
        controller.Stop(stopReason.Task.Result);
        controller.Shutdown();
    }
}
