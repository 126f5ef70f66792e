using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    /// <summary>
    /// Items whose user is null, has no PrimaryTeamId, or whose team is missing from teamById are
    /// dropped rather than grouped.
    /// </summary>
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Shared.Users.ServerUser?> getUser, IReadOnlyDictionary<int, Team> teamById)
    {
        return source.GroupByPrimaryTeam(a =>
        {
            var user = getUser(a);

            return user?.PrimaryTeamId is { } primaryTeamId ? teamById.GetValueOrDefault(primaryTeamId) : null;
        });
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team?> getPrimaryTeam)
    {
        // Items with a null team never form a group. The team is evaluated once per item, and
        // groups keep the order in which teams first appear.
        return source
            .Select(a => new { Item = a, Team = getPrimaryTeam(a) })
            .Where(a => a.Team != null)
            .GroupBy(a => a.Team!, a => a.Item!);
    }
}
