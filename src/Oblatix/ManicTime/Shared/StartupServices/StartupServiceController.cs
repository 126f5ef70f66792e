using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    Started,
    Failed,
}

/// <summary>A service that the program starts after the container is built and stops on exit.</summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>Starts every registered startup service in order, and stops the started ones in reverse.</summary>
public class StartupServiceController(IEnumerable<IStartupService> services)
{
    private readonly List<IStartupService> _started = new();

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        // Services start in registration order, and a failure does not stop the later ones.
        foreach (var service in services)
        {
            StartupServiceStartResult result;
            try
            {
                result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // An exception is logged and counts as Failed.
                ApplicationLog.WriteError(e);
                result = StartupServiceStartResult.Failed;
            }

            ApplicationLog.WriteInfo("{0}: {1}", service.GetType().Name, result);
            if (result == StartupServiceStartResult.Started)
                _started.Add(service);
        }
    }

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One timeout covers all the stops, not each one. Once it passes, the remaining services
        // get a cancelled token.
        cancellation.CancelAfter(timeout);
        // Stops in reverse order, so a service stops before those started ahead of it.
        foreach (var service in Enumerable.Reverse(_started))
        {
            try
            {
                await service.StopAsync(cancellation.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        // A second call stops nothing.
        _started.Clear();
    }
}
