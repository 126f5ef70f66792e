using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamsStartupService : IStartupService
{
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;

    public PrimaryTeamsStartupService(PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler, PrimaryTeamSavedObserver primaryTeamSavedObserver)
    {
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
        _primaryTeamSavedObserver = primaryTeamSavedObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The first update is delayed ten seconds after startup. Saves made after Start reschedule
        // it with a one-second delay.
        _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
        _primaryTeamSavedObserver.Start();

        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Saves stop being observed before the scheduler is stopped, so no new schedule arrives
        // during shutdown.
        _primaryTeamSavedObserver.Stop();
        await _primaryTeamUpdaterScheduler.StopAsync();
    }
}
