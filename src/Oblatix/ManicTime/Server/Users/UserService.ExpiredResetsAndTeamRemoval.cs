/*
 * Clears stale password resets and detaches a user from teams. Removing a user runs in order: drop
 * the user from the productivity averages exclusion setting, delete their annual leaves, rewrite
 * assignment category mappings through one shared assignment updater, save each team returned by
 * member removal, then obtain and commit a global settings updater. Each public operation runs
 * inside a profiler scope.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
        {
            using IDisposable profilerScope = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null);
            {
                // Every user is loaded and the filtering happens in memory.
                ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken)
                    .ConfigureAwait(false);
                // A reset counts as expired when a secret exists and either no date was stored or
                // more than one day has passed. For example, a reset 30 hours old gives TotalDays
                // 1.25 and is cleared, while one 20 hours old (about 0.83) is kept.
                IEnumerable<ServerUser> usersWithExpiredReset = users.Where(a => a.PasswordResetSecret != null &&
                    (!a.PasswordResetDate.HasValue || Clock.System.DateTimeNow().Subtract(a.PasswordResetDate.Value).TotalDays > 1));
                // Saves run one at a time, so a failure partway leaves the earlier users already
                // saved.
                foreach (var user in usersWithExpiredReset)
                    await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
        public async Task RemoveUserFromAllTeamsAsync(ServerUser user, CancellationToken cancellationToken = default)
        {
            using IDisposable profilerScope = Profiler.TaskWithId(user.UserId);
            {
                // This setting change commits on its own before any leave or team work, so it
                // stays even if a later step throws.
                await UpdateProductivitySettingsAndUserAveragesExclusion(user.UserId, cancellationToken).ConfigureAwait(false);
                AnnualLeave[] leaves = await _annualLeaveDatabase
                    .GetAsync(Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves.Queries.AnnualLeaveDatabaseQuery.ByUserId(user.UserId), cancellationToken)
                    .ConfigureAwait(false);
                // Every annual leave found for the user is deleted by id, one per call.
                foreach (var leave in leaves)
                    await _annualLeaveDatabase
                        .DeleteAsync(leave.Id, cancellationToken)
                        .ConfigureAwait(false);
                // A single updater is created up front and shared by every team iteration below.
                AssignmentUpdater updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                Team[] teams = await _teamDatabase.GetAsync(TeamDatabaseQuery.Empty, cancellationToken).ConfigureAwait(false);
                foreach (var team in teams)
                {
                    // Picks the assignments whose mappings hold at least one rule for this user,
                    // read from the updater's current data.
                    ImmutableDictionary<Assignment, TimelineMappings> teamAssignmentsWithUserId = updater.Data.AssignmentCategoryMappings
                        .Where(a => a.Value.UsersCategoryRuleMappings.Values.Any(u => u.Any(u => u.UserId == user.UserId))).ToImmutableDictionary();
                    foreach (var tw in teamAssignmentsWithUserId)
                    {
                        Assignment assignment = tw.Key;
                        TimelineMappings timeline = tw.Value;
                        // Keeps only entries that contain at least one rule for a different user,
                        // without the removed user's rules. An entry whose rules all belong to the
                        // removed user is dropped.
                        ImmutableDictionary<long, ImmutableArray<CategoryRule>> filteredUsers = timeline.UsersCategoryRuleMappings
                            .Where(a => a.Value.Any(r => r.UserId != user.UserId)).ToImmutableDictionary(a => a.Key, a => a.Value.RemoveAll(r => r.UserId == user.UserId));
                        // Writes the filtered mappings back under the assignment's unique name,
                        // replacing its previous mappings in the updater.
                        await updater.AddOrUpdateAsync(assignment.UniqueName, timeline.WithCategoryRuleMappings(filteredUsers), cancellationToken)
                            .ConfigureAwait(false);
                    }
                    // A null result means there is nothing to save for this team, so it is
                    // skipped.
                    Team? teamToSave = team.RemoveMember(user.UserId);
                    if (teamToSave is null) continue;
                    await _teamDatabase.SaveAsync(teamToSave, cancellationToken).ConfigureAwait(false);
                }
                using var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
                await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Takes the user out of the productivity settings' list of users left out of the
        /// averages ("productivity.userAveragesExclusion").
        /// </summary>
        private async Task UpdateProductivitySettingsAndUserAveragesExclusion(int userId, CancellationToken cancellationToken)
        {
            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
            // A missing setting is treated as an empty list, so a fresh install needs no special
            // case.
            var excluded = updater.Get<int[]>("productivity.userAveragesExclusion") ?? [];
            // The commit happens only when the id is present, so users not in the list cause no
            // write.
            if (excluded.Contains(userId))
            {
                // Every occurrence of the id is dropped, including duplicates; for example, [3, 7,
                // 3] becomes [7] for user 3.
                updater.Set("productivity.userAveragesExclusion", excluded.Where(id => id != userId).ToArray());
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
