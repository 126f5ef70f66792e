/*
 * Renames users whose usernames differ only by letter case, and resets user passwords. The
 * renaming keeps one user per case-insensitive name and gives the rest an "_old" suffix. Both
 * reset methods look up a single user by type and key, hash the new password, encrypt the token
 * and cookie secret with TripleDesCipher, and save the updated user. They return null when no user
 * matches; the ordinary reset also requires a matching stored reset secret. That secret is
 * compared in fixed time over UTF-8 bytes.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Authentication;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        internal async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task();

            // Only users whose username parses to an empty UserAlias are grouped, and only groups
            // holding two or more users are renamed.
            foreach (var (username, usersWithSameUsername) in (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                .Where(x => UserAlias.Parse(x.Username).IsEmpty)
                .GroupBy(x => x.Username, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.ToArray())
                .Where(x => x.Value.Length > 1))
            {
                // Under Windows authentication, the Windows account's exact spelling decides which
                // user keeps the name.
                var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                    ? _windowsUserFinder.Find(username)
                    : null;

                // Without an exact ordinal match, or outside Windows authentication, the first
                // user in the group keeps the name.
                var activeUser = windowsUser is not null
                    ? usersWithSameUsername.SingleOrDefault(x => x.Username.Equals(windowsUser.Username, StringComparison.Ordinal)) ?? usersWithSameUsername[0]
                    : usersWithSameUsername[0];

                var suffix = 0;

                foreach (var user in usersWithSameUsername.Where(x => !ReferenceEquals(x, activeUser)))
                {
                    // The first renamed user gets no number and later ones get 1, 2 and so on. For
                    // example, with "Ann", "ann" and "ANN" where "Ann" stays active, the others
                    // become "ann_old" and "ANN_old1".
                    var oldUsername = user.Username + "_old" + (suffix > 0 ? suffix.ToString() : "");
                    await _userDatabase.SaveAsync(user.Update(oldUsername, user.DisplayName, user.UserKey, null), cancellationToken).ConfigureAwait(false);
                    ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {oldUsername}.");
                    suffix++;
                }
            }
        }

        public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task();

            // All four values must be non-empty, otherwise the reset is refused with an
            // ArgumentException.
            if (String.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || String.IsNullOrEmpty(manicTimeUser.Password) || String.IsNullOrEmpty(manicTimeUser.Token) || String.IsNullOrEmpty(manicTimeUser.CookieSecret)) throw new ArgumentException("ResetPassword arguments are missing.");

            // SingleOrDefault yields null when no user matches and throws when more than one does.
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            // The stored reset secret is decrypted before comparing. The method returns null when
            // there is no user, no stored secret, or a mismatch.
            if (user?.PasswordResetSecret != null && SecretsEqual(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
            {
                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
                var updatedUser = user.ResetPassword(passwordHash, token, cookieSecret);
                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
            return null;
        }

        /// <summary>
        /// Unlike ResetPasswordAsync, this needs no reset secret; an existing user is enough.
        /// </summary>
        public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task();

            if (String.IsNullOrEmpty(manicTimeUser.Password) || String.IsNullOrEmpty(manicTimeUser.Token) || String.IsNullOrEmpty(manicTimeUser.CookieSecret)) throw new ArgumentException("ResetPasswordHard arguments are missing.");

            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (user != null)
            {
                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
                var updatedUser = user.ResetPasswordHard(passwordHash, token, cookieSecret);
                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
            return null;
        }

        /// <summary>
        /// A null on either side gives false. FixedTimeEquals also gives false for byte arrays of
        /// different lengths.
        /// </summary>
        private static bool SecretsEqual(string? expected, string? actual) =>
            expected is not null && actual is not null &&
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
    }
}
