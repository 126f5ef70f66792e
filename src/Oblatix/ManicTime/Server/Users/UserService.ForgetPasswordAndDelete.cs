/*
 * Handles two account operations and two cleanup helpers on the user database, the global app
 * settings and the timeline service. A password reset stores an encrypted reset secret and its
 * date on the matching user. Deleting a user marks the record deleted, saves it, and then passes
 * the saved record to RemoveAllUserReferencesAsync. The other helpers remove a user's custom work
 * times from the app settings and delete the timelines that user owns.
 */
using Autofac;
using Oblatix.ManicTime.Server.DataBase;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using static Oblatix.ManicTime.Shared.Authentication.UserClaimsValues;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ForgetPasswordAsync(
		ManicTimeUser manicTimeUser,
		CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.ForgetPasswordAsync");

		// Both reset values are required up front, so a caller can never save a reset with only a
		// secret or only a date.
		if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
			throw new ArgumentException("ForgetPassword arguments are missing.");

		var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All
			.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
		// SingleOrDefault throws if the type and key match more than one user, and yields null if
		// none match.
		var serverUser = serverUsers.SingleOrDefault();
		// A user who is missing or has a non-empty LockSecret gets no reset, and the caller
		// receives null instead of an exception.
		if (serverUser == null || !string.IsNullOrEmpty(serverUser.LockSecret))
			return null;

		// Only the TripleDesCipher-encrypted form of the secret is handed to the user record, and
		// the saved result is returned.
		var serverUserForgetPassword = serverUser.ForgetPassword(
			TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);
		return await _userDatabase.SaveAsync(serverUserForgetPassword, cancellationToken).ConfigureAwait(false);
	}

    public async Task DeleteAsync(
        int userId,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.Delete");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        // Does nothing if the id matches no user or the user is already deleted, so repeated calls
        // are harmless.
        if (users.SingleOrDefault() is { Deleted: false } existingUser)
        {
            // The deletion is saved first, so reference removal works on the persisted record.
            var serverUser = await _userDatabase.SaveAsync(users.Single().Delete(), cancellationToken).ConfigureAwait(false);
            await RemoveAllUserReferencesAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RemoveCustomWorkTimesAsync(
        int userId,
        CancellationToken cancellationToken)
    {
        var globalAppSettings = _globalAppSettings.GetSnapshot();
        var authenticationType = globalAppSettings.AuthenticationType();
        // OpenIdConnect with multitenancy uses the default updater, and every other setup uses the
        // global-scope updater. Both branches then filter the same way.
        if (authenticationType == "OpenIdConnect" &&
            globalAppSettings.MultitenancyEnabled())
        {
            using var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterAsync();
            var customWorkTimes = globalAppSettingsUpdater.GetWorkTimeCustomWorkTime();
            var customWorkTimesWithThisUser = customWorkTimes.Where(c => c.GlobalUserId == userId).ToArray();
            // Commits only when entries change. For example, three entries with two matching
            // userId leave one entry and one commit, while zero matches leave no commit.
            if (customWorkTimesWithThisUser.Any())
            {
                customWorkTimes.RemoveRange(customWorkTimesWithThisUser);
                globalAppSettingsUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);
                await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        else
        {
            using var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
            var customWorkTimes = globalAppSettingsUpdater.GetWorkTimeCustomWorkTime();
            var customWorkTimesWithThisUser = customWorkTimes.Where(c => c.GlobalUserId == userId).ToArray();
            if (customWorkTimesWithThisUser.Any())
            {
                customWorkTimes.RemoveRange(customWorkTimesWithThisUser);
                globalAppSettingsUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);
                await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task DeleteTimelinesOnlyAsync(
        int userId,
        CancellationToken cancellationToken)
    {
        // All timelines are fetched once, and only those whose OwnerId equals userId are kept.
        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.OwnerId == userId);

        foreach (var timeline in timelines)
        {
            // Each owned timeline is deleted in turn with the reason "DeleteUser", waiting for one
            // deletion to finish before the next starts.
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey,
                    "DeleteUser", cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
