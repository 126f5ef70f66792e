/*
 * Schedule and StopAsync share the pending token source, the running task and the stopped flag
 * under one lock. Each Schedule starts a run and cancels the previous token, and the running task
 * gathers every unfinished run, so StopAsync's task completes only after all of them. RunAsync
 * catches its own cancellation and logs other failures.
 */
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the primary-team update once after a delay; a newer Schedule replaces a pending run.
/// StopAsync cancels what is pending or running and waits for it.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater updater, ILogger<PrimaryTeamUpdaterScheduler> logger)
{
    private readonly object _syncRoot = new();
    private CancellationTokenSource? _pending;
    private Task _running = Task.CompletedTask;
    private bool _stopped;

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
        {
            if (_stopped)
                return;
            // The same token reaches UpdateAsync, so this also stops an earlier run that is
            // already updating.
            _pending?.Cancel();
            _pending = new CancellationTokenSource();
            var run = RunAsync(delay, _pending.Token);
            _running = _running.IsCompleted ? run : Task.WhenAll(_running, run);
        }
    }

    public Task StopAsync()
    {
        lock (_syncRoot)
        {
            _stopped = true;
            _pending?.Cancel();
            return _running;
        }
    }

    private async Task RunAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            await updater.UpdateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            logger.LogError(e, "Primary team update failed");
        }
    }
}
