/*
 * Handles three user operations: changing a user's email, checking whether a current user may
 * perform an operation on a given user, and deactivating a user. Email change loads the user by id
 * and rewrites fields according to the user type. If a password exists, it regenerates two
 * encrypted tokens, then saves and logs. Deactivation looks the user up by type and key before
 * saving the deactivated copy.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
namespace Oblatix.ManicTime.Server.Users
{
    /// <summary>
    /// User registry.
    /// </summary>
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Changed user email
        /// </summary>
        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.ChangeUserEmailAsync");
            ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault gives null when no row matches and throws if the id query returns
            // more than one.
            ServerUser toUpdate = users.SingleOrDefault();
            if (toUpdate == null)
                throw new NotFoundException(String.Format("User with id {0} could not be found.", userId));
            
            switch (toUpdate.UserType)
            {
                case "ManicTime":
                    // For "ManicTime" users the email replaces the username, and its lowercased
                    // form becomes the user key. For "Windows" users only the last argument
                    // changes; any other type is rejected.
                    toUpdate = toUpdate.Update(email, toUpdate.DisplayName, email.ToLowerInvariant(), null);
                    break;
                case "Windows":
                    toUpdate = toUpdate.Update(toUpdate.Username, toUpdate.DisplayName, toUpdate.UserKey, email);
                    break;
                default:
                    throw new UserNotFoundException();
            }
         
            // The existing password is kept; only the two tokens are replaced, each freshly
            // generated and encrypted.
            if(toUpdate.Password != null)
                toUpdate = toUpdate.ResetPasswordHard(toUpdate.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
            
            // Saving ignores the caller's token, so a cancellation after this point cannot stop
            // the write.
            await _userDatabase.SaveAsync(toUpdate, CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("User updated: " + toUpdate.UserId + "," + toUpdate.UserKey+ "," +toUpdate.Username);
        }
        
        /// <inheritdoc /> 
        public async Task<bool> CanUserAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
        {
            UsersAllowedOperationsBuilder usersOperationBuilder = new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(_globalAppSettings.GetSnapshot().AuthenticationType(), currentUserId, await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false)));
            
            return usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        }

        /// <inheritdoc />
        public async Task<ServerUser> DeactivateUserAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            ServerUser[] serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
            // A missing user yields null rather than an exception; duplicate matches make
            // SingleOrDefault throw.
            ServerUser existingUser = serverUsers.SingleOrDefault();
            if (existingUser == null)
                return null;
            ServerUser deactivatedUser = existingUser.Deactivate();
            return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
