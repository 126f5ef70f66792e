/*
 * Looks up server users by their source's user type and key, creates the ones that are missing,
 * and works out which operations each user may perform. GetOrCreateUserAsync holds a lock for the
 * type and key. It then returns the stored user, first saving a changed username, or throws for an
 * unknown ManicTimeUser. Otherwise it builds and saves a new user from the source's details.
 * GetOrCreateUsersAsync runs it once per source, one after another.
 * GetServerUsersAllowedOperationsAsync reads the license state and authentication type once and
 * shares one builder across all users.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Creates and gets ManicTime server users.
/// </summary>
public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetServerUsersAllowedOperationsAsync(
        IEnumerable<ServerUser> users,
        int currentUserId,
        CancellationToken cancellationToken)
    {
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
            authenticationType, currentUserId, isUserCountBelowLicenseLimit));

        // ToDictionary throws if two users in the input share a UserId.
        return users.ToDictionary(u => u.UserId, u => usersOperationBuilder.GetAllowedOperations(u));
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.GetAsync");

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        // Returns null when no user matches; SingleOrDefault throws if more than one stored user
        // has the same type and key.
        return (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _1 = Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUserAsync)}");
        // Keyed on the formatted type and key, so two concurrent calls for the same source cannot
        // both miss the lookup and each create a user.
        using var __ = await _getOrCreateUserLock.LockAsync(
            UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);

        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

        var dbUser = (await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

        if (dbUser == null)
        {
            // The check compares exact types, so a ManicTimeUser subclass would still be created.
            if (userSource.GetType() == typeof(ManicTimeUser))
                throw new UserNotFoundException();

            using (Profiler.Task("CreateUser"))
            {
                // Details are requested with a 10 second limit; if they come back null, the name
                // is empty and the email is null.
                var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                dbUser = ServerUser.CreateNew(
                    userType: userSource.UserType,
                    userKey: userSource.UserKey,
                    username: userSource.Username ?? "",
                    name: details?.Name ?? "",
                    email: details?.Email);

                var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                // Once the license limit is reached, the new user is still saved, but in archived
                // form.
                if (!isUserCountBelowLicenseLimit)
                    dbUser = dbUser.Archive();

                dbUser = await _userDatabase.SaveAsync(dbUser, cancellationToken).ConfigureAwait(false);

                return new GetOrCreateUserResult(dbUser, true);
            }
        }
        else if (dbUser.Username != (userSource.Username ?? ""))
        {
            // Update username if it has changed to match the user source
            dbUser = await _userDatabase.SaveAsync(dbUser.Update(username: userSource.Username ?? "", name: dbUser.DisplayName, userKey: dbUser.UserKey), cancellationToken).ConfigureAwait(false);
        }

        // A null source username counts as empty, so a stored empty username is not rewritten.
        return new GetOrCreateUserResult(dbUser, createNew: false);
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUsersAsync)}");

        var result = new List<ServerUser>();
        foreach (var userSource in userSources)
        {
            // Sources are handled one at a time, each waiting for its own lock before the next
            // starts.
            var user = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            result.Add(user.User);
        }

        return result.ToArray();
    }
}
