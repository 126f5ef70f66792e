using System.Reactive.Subjects;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>A member of a team, for all its environments unless one is named; a manager oversees the others.</summary>
public record TeamMember(int UserId, string? EnvironmentId = null, bool IsManager = false);

/// <summary>A team and its members.</summary>
public record Team(int Id, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

/// <summary>A team was saved.</summary>
public record TeamSaved(Team Team);

public record TeamDatabaseQuery
{
    /// <summary>No condition: every team.</summary>
    public static readonly TeamDatabaseQuery Empty = new();
}

/// <summary>Teams as documents of the "teams" collection, by id; each save is raised on Saved.</summary>
public class TeamDatabase(DocumentDatabase documentDatabase)
{
    private const string Collection = "teams";
    private readonly Subject<TeamSaved> _saved = new();

    public IObservable<TeamSaved> Saved => _saved;

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default) => documentDatabase.GetAllAsync<Team>(Collection, cancellationToken);

    public Task<Team[]> GetAsync(TeamDatabaseQuery query, CancellationToken cancellationToken) => GetAllAsync(cancellationToken);

    public async Task<TeamMember[]> GetTeamMembersAsync(int? teamId, CancellationToken cancellationToken) =>
        (await documentDatabase.GetAsync<Team>(Collection, teamId.ToString()!, cancellationToken).ConfigureAwait(false))?.Members ?? [];

    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        if (team.Id == 0)
            team = team with { Id = await documentDatabase.NextIdAsync(Collection, cancellationToken).ConfigureAwait(false) };
        await documentDatabase.PutAsync(Collection, team.Id.ToString(), team, cancellationToken).ConfigureAwait(false);
        _saved.OnNext(new TeamSaved(team));
        return team;
    }
}
