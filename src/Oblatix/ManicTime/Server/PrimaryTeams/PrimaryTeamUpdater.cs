using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Gives each user whose primary team is missing or may no longer be primary for it the first team
/// that may be (none where there is none).
/// </summary>
public class PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase, UserService userService)
{
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var user in await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var allowed = teams.Where(team => team.CanBePrimaryTeamForUser(user.UserId)).ToArray();
            if (allowed.Any(team => team.Id == user.PrimaryTeamId))
                continue;

            var primaryTeamId = allowed.FirstOrDefault()?.Id;
            if (primaryTeamId != user.PrimaryTeamId)
                await userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken).ConfigureAwait(false);
        }
    }
}
