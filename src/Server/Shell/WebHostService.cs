/*
 * Runs the web host as a Windows service by forwarding the service start and stop commands to
 * WebHostController.
 */
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Autofac;

namespace Server.Shell;

using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

[SupportedOSPlatform("windows")]
public class WebHostService : ServiceBase
{
    private readonly WebHostController _webHostController;
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

    public WebHostService(WebHostController webHostController)
    {
        _webHostController = webHostController;
        ServiceName = WindowsServiceHelper.ServiceName;
    }

    protected override void OnStart(string[] args)
    {
        // Initialization runs on a thread-pool task, so OnStart returns at once; failures are only
        // logged and do not show up as a failed service start.
        Task.Run(() =>
        {
            try
            {
                // Passes no extra controller assemblies and asks for the host to be started.
                _webHostController.Initialize<Startup>(Oblatix.ManicTime.Server.ServerStartupArguments.Parse(args), [], start: true);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        });
    }

    protected override void OnStop()
    {
        try
        {
            _cancellationTokenSource.Cancel();
            _webHostController.Stop("Windows service stop command received");    
        }
        catch (Exception ex)
        {
            LogError(ex);
        }
    }

    /// <summary>
    /// Ignores any exception thrown by the logging itself, so the error handling in OnStart's task
    /// and in OnStop cannot throw.
    /// </summary>
    private void LogError(Exception ex)
    {
        try
        {
            ApplicationLog.WriteError(ex);
        }
        catch (Exception)
        {
            // ignored
        }
    }
}
