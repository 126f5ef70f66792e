/*
 * Starts and stops the server's web host and its startup services. Initialize may run only once.
 * It sets the working directory, prepares the Windows service helper and the file server, creates
 * the data and log folders, builds the service provider, starts all startup services, and then
 * initializes the web host and may start it. Stop reverses this, stopping and disposing the host
 * and then stopping the startup services and the profiler. Each step logs its own error, so the
 * later steps still run.
 */
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Server.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell;

using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Oblatix.ManicTime.Server;
using Autofac;

public class WebHostController
{
    private readonly GlobalAppSettings _appSettings;
    private readonly FileLoggerWriter _fileLoggerWriter;
    private readonly Func<TimeSpan> _getAppTime;
    /// <summary>
    /// Stays null until Initialize assigns it, and a non-null value is what makes a second
    /// Initialize call throw.
    /// </summary>
    private IServiceProvider _serviceProvider = null!;
    private IWebHost? _webHost;
    /// <summary>
    /// Can still be null when Stop runs before Initialize, which is why Stop calls it with a
    /// null-conditional.
    /// </summary>
    private StartupServiceController _startupServiceController = null!;

    public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
    {
        _appSettings = appSettings;
        _fileLoggerWriter = fileLoggerWriter;
        _getAppTime = getAppTime;
    }

    public void Stop(string reason)
    {
        try
        {
            using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
            {
                ExecuteAndLogError(() =>
                {
                    if (_webHost != null)
                    {
                        _webHost.Stop(reason);
                    }
                    else
                    {
                        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                    }
                });
                // Disposal is a separate step, so the host is disposed even when stopping it
                // failed; the field is cleared only for a disposable host.
                ExecuteAndLogError(() =>
                {
                    if (_webHost is IDisposable d)
                    {
                        d.Dispose();
                        _webHost = null;
                    }
                });
                // Startup services get one minute to stop, and the wait itself is cancelled after
                // three minutes, so a stuck service ends in a logged cancellation instead of a
                // hang.
                ExecuteAndLogError(() =>
                {
                    var cancellation = new CancellationTokenSource();
                    cancellation.CancelAfter(TimeSpan.FromMinutes(3));
                    _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), cancellation.Token).Wait(cancellation.Token);
                });
            }

            ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
        }
        finally
        {
            // Written even if a step outside ExecuteAndLogError throws.
            ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
        }
    }

    /// <summary>
    /// Runs the action and logs any exception instead of rethrowing it, which lets Stop continue
    /// through its remaining steps.
    /// </summary>
    private void ExecuteAndLogError(Action a)
    {
        try
        {
            a();
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    public string? Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start) where TStartup : class
    {
        if (_serviceProvider != null)
        {
            throw new InvalidOperationException("Already initialized.");
        }

        // Relative paths used later resolve against the main assembly's folder, whatever directory
        // the process was started from.
        Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location)!);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            WindowsServiceHelper.Initialize(_appSettings);
        }
        FileServer.Initialize(_appSettings);

        var snapshot = _appSettings.GetSnapshot();
        EnsureDirectoryExists(snapshot.DataDir());
        EnsureDirectoryExists(snapshot.LogsDir());

        try
        {
            ConsoleWriter.Info("ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " started.");
            
            // Set before the service provider is built and the startup services run.
            StorageConfigurationStartupService.DefaultProviderName = "SQLite";
            ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";
            
            _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();
            _webHost = _serviceProvider.GetRequiredService<IWebHost>();
            _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
            // Blocks until every startup service has started, so the web host is only initialized
            // after they are ready.
            _startupServiceController.StartAllServicesAsync(CancellationToken.None).Wait();
            
            _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
            
            // Start is called only when start is true, and the URL is returned only if Start
            // reports success; every other case returns null.
            return start && _webHost.Start() ? _webHost.Url : null;
        }
        finally
        {
            // These diagnostics are logged even when initialization throws.
            ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
            ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
            var minActivityDate = snapshot.MinActivityDate();
            if (minActivityDate != null)
            {
                ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Only logs an application-stop entry; stopping the host is done by Stop.
    /// </summary>
    public void Shutdown()
    {
        ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
    }

    /// <summary>
    /// Creates a missing directory and announces it on the console; an existing directory is left
    /// as it is.
    /// </summary>
    private static void EnsureDirectoryExists(string dir)
    {
        if (!Directory.Exists(dir))
        {
            ConsoleWriter.Info("Creating directory: " + dir);
            Directory.CreateDirectory(dir);
        }
    }
}
