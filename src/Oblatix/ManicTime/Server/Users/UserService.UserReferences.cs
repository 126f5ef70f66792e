/*
 * Deletes a user along with the data linked to them: timelines, server roles, leaves,
 * notifications, annual leaves, team memberships, custom work times, screenshots, user-scope
 * settings and assignments, and finally the user record itself. The first group of deletions runs
 * inside a context scope built for this user, and that scope is disposed before team cleanup
 * starts. The multitenancy setting decides whether assignments are wiped for the whole tenant
 * inside that scope or filtered to this user later. Steps run one after another, so a failure
 * stops the rest and leaves the user record in place.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Multitenancy;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.CustomWorkTime;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var profilingScope = Profiler.Task(nameof(UserService) + "." + nameof(RemoveAllUserReferencesAsync));

        {
            using var _ = _userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId)));

            await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
            await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
            await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);
            var allLeaves = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            // Annual leaves are fetched in full and filtered in memory. For example, if three of
            // ten leaves carry this UserId, only those three are deleted.
            var leavesToDelete = allLeaves.Where(leave => leave.UserId == user.UserId).ToArray();
            foreach (var leave in leavesToDelete)
            {
                // Each delete gets CancellationToken.None, so once the loop starts, every matching
                // leave is deleted even if cancellation is requested.
                await _annualLeaveDatabase.DeleteAsync(leave.Id, CancellationToken.None).ConfigureAwait(false);
            }

            if (_multitenancySettings.Enabled)
            {
                // With multitenancy on, leave types, tag combination lists and every assignment
                // are cleared for the whole tenant while this user's context scope is still
                // active.
                await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                using var updater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                updater.DeleteAll();
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var team in teams)
        {
            // Only teams that list the user are rewritten, and the team returned by RemoveMember
            // is what gets saved.
            if (team.Members.Any(member => member.UserId == user.UserId))
            {
                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
            }
        }

        await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await RemoveCustomWorkTimesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

        // Delete all screenshots for the user
        await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

        {
            using var updater = await _globalAppSettings.GetUpdaterAsync([new SettingsScope("User", user.UserId.ToString())], cancellationToken: cancellationToken).ConfigureAwait(false);

            // Every root key under this user's settings scope is deleted. The email report cleanup
            // then uses the same updater, so both changes land in one commit.
            foreach (var key in updater.GetAllRootKeys())
            {
                updater.Delete(key, DeleteOptions.None);
            }

            EmailReportGlobalAppSettingsExtensions.CollectUserEmailReportGarbage(updater, user.UserId, _logger, _timeProvider);

            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        if (!_multitenancySettings.Enabled)
        {
            using var updater2 = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            // Without multitenancy, only assignments whose UserId matches this user are removed.
            updater2.DeleteRange(a => a.UserId == user.UserId);
            await updater2.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The user record is removed last, after its references are gone.
        await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }
}
