using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Teams;

/// <summary>Team managers may do every operation on the other members of their teams.</summary>
public class TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase)
{
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(team => team.Members.Any(m => m.UserId == userId && m.IsManager))
            .SelectMany(team => team.Members.Where(m => m.UserId != userId))
            .ToArray();
    }
}
