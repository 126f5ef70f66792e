/*
 * Refreshes a stored user's username, display name and email from the Windows account named by the
 * user's key, which is used as a security ID. Nothing happens unless the global authentication
 * type is Windows and that SID maps to an account.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        #region Updating user names

        private async Task UpdateNameFromActiveDirectory(ServerUser user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.UpdateNameFromActiveDirectory", null);
            var windowsUser = _globalAppSettings.GetSnapshot(null, false).AuthenticationType() == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
            if (windowsUser == null)
            {
                return;
            }

            var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
            // Saves only when something changed. A null lookup result, for example after the 30
            // second timeout, keeps the existing name and email, but a different username on its
            // own still triggers a save.
            if ((userDetails != null && userDetails.Name != null && user.DisplayName != userDetails.Name) || (user.Username != windowsUser.Username || ((userDetails != null && userDetails.Email != null && user.Email != userDetails.Email))))
            {
                await _userDatabase.SaveAsync(user.Update(windowsUser.Username, userDetails?.Name ?? user.DisplayName, user.UserKey, userDetails?.Email ?? user.Email), cancellationToken).ConfigureAwait(false);
            }
        }

        #endregion

    }
}
