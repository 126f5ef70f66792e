using System;
using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Reschedules the primary-team update after each team save.
/// </summary>
public class PrimaryTeamSavedObserver
{
    private readonly IObservable<TeamSaved> _teamSavedObservable;
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private IDisposable? _subscription;

    public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
    {
        _teamSavedObservable = teamSavedObservable;
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
    }

    public void Start()
    {
        // Calling Start twice keeps a single subscription.
        if (_subscription != null)
        {
            return;
        }

        _subscription = _teamSavedObservable
            .ObserveOn(Schedulers.TaskPool)
            .Subscribe(_ =>
            {
                // The short delay lets saves that arrive in quick succession reach the scheduler
                // close together.
                _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
            });
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
