using System.Linq;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    /// <summary>
    /// Only a membership with no EnvironmentId qualifies. Environment-scoped memberships never make
    /// a team primary.
    /// </summary>
    public static bool CanBePrimaryTeamForUser(this Shared.Teams.Team team, int userId)
    {
        return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
    }
}
