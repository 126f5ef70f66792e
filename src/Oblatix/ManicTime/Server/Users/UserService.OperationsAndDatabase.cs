/*
 * Provides the user service's operations on users: creating a user source, deactivating a user,
 * checking the license's user limit, working out which operations the current user may perform on
 * other users, and deleting a user's custom work-time settings and timelines with raw SQL. The
 * permission checks load the server roles, the current user, all users and the license flag. They
 * then give the configured authentication type, the current user's id and that flag to
 * UserAllowedOperationsBuilder for each target user. Deactivation reloads the user, clears its
 * session secrets in memory and only then saves. Each delete method opens its own database through
 * the storage configuration, issues its statements in dependency order and ends with
 * ExecuteInTransactionAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {

        /// <summary>
        /// Only wraps the values in a new ManicTimeUser; nothing is checked or saved here, and
        /// every optional value defaults to null.
        /// </summary>
        public IUserSource CreateUserSource(string username, string displayName = null, string password = null, string token = null,
            string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
        {
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret,
                passwordResetSecret);
        }

        /// <summary>
        /// Only the id of the passed user is used: the changes go to the user loaded by that id,
        /// and that loaded user is returned. An id with no matching user throws
        /// ArgumentNullException from GetServerUserAsync.
        /// </summary>
        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            var user = await GetServerUserAsync(serverUser.UserId, cancellationToken);
            // A user with no key is returned as loaded, neither deactivated nor saved.
            if (IsAnonymous(user))
                return user;
            user.Active = false;
            // Clearing the secrets only edits the object in memory, so it must run before the save
            // below for the revocation to be stored.
            await RevokeUserSessionAsync(user);
            await UpdateServerUserAsync(user, cancellationToken);
            return user;
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            await Init(cancellationToken);
            var allUsers = await GetServerUsersAsync(cancellationToken);
            // When no license resolves, the limit falls back to 1, so the result is true only
            // while there are no active, non-deleted users.
            var limit = _licenseReader.Resolve()?.Options.DayLimit ?? 1;
            // True while active, non-deleted users are fewer than the limit. With 10 such users and
            // a limit of 10 it is false.
            var usersCount = allUsers.Where(s => s.Active).Where(s => !s.Deleted).Count();
            return usersCount < limit;
        }

        /// <summary>
        /// Maps each given user's id to the set of operations the current user may perform on it. A
        /// user with none gets an empty set, and a user listed twice just overwrites its own entry.
        /// The current user must exist, or GetServerUserAsync throws.
        /// </summary>
        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
        {
            await Init(cancellationToken);
            var user = await GetServerUserAsync(currentUserId, cancellationToken);
            var allUsers = (await GetServerUsersAsync(cancellationToken)).Where(u => !u.Deleted)
                .ToList();
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken);

            // ToDictionary throws ArgumentException if GetTeams yields the same team twice; the
            // same holds for a repeated role in the index below.
            var teamIndex = user.GetTeams()
                .Select((team, index) => new
                {
                    Team = team, Index = index
                })
                .ToDictionary(a => a.Team, a => a.Index);
            var rolesIndex = _serverRoleDatabase.List()
                .Select((role, index) => new
                {
                    Role = role, Index = index
                })
                .ToDictionary(a => a.Role, a => a.Index);

            var result = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();
            foreach (var serverUser in users)
            {
                // Every target is judged against the same current user and the same license flag,
                // both computed once above.
                var operations = GetOperations(isUserCountBelowLicenseLimit, cancellationToken, user, allUsers, teamIndex, rolesIndex,
                    serverUser);
                result[serverUser.UserId] = operations.Where(o => o.Allowed).Select(o => o.Operation).ToHashSet();
            }

            return result;
        }

        /// <summary>
        /// Single-user form of GetAllowedOperationsAsync: it does the same loading, then returns
        /// true only if the given operation is among those allowed on the given user.
        /// </summary>
        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken = default)
        {
            await Init(cancellationToken);

            var current = await GetServerUserAsync(currentUserId, cancellationToken);
            var allUsers = (await GetServerUsersAsync(cancellationToken)).Where(u => !u.Deleted)
                .ToList();
            var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken);

            var teamIndex = current.GetTeams()
                .Select((team, index) => new
                {
                    Team = team, Index = index
                })
                .ToDictionary(a => a.Team, a => a.Index);
            var rolesIndex = _serverRoleDatabase.List()
                .Select((role, index) => new
                {
                    Role = role, Index = index
                })
                .ToDictionary(a => a.Role, a => a.Index);

            var operations = GetOperations(isUserCountBelowLicenseLimit, cancellationToken, current, allUsers, teamIndex, rolesIndex,
                user);
            return operations.Where(o => o.Allowed).Select(o => o.Operation).Contains(serverUserOperation);
        }

        /// <summary>
        /// Removes the user's custom work-time settings together with the rows that refer to them.
        /// </summary>
        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            // The two child deletes find their rows through the settings ids, so they must run
            // before the settings rows are removed; in the reverse order the subqueries would
            // match nothing and leave those rows behind.
            var query = @"
DELETE FROM CustomWorkDays WHERE CustomWorkTimeSettingsId IN (
	SELECT Id FROM CustomWorkTimeSettings WHERE UserId = @UserId
);
DELETE FROM CustomWorkTimeSettingsCustomWorkPeriod WHERE CustomWorkTimeSettingsId IN (
	SELECT Id FROM CustomWorkTimeSettings WHERE UserId = @UserId
);
DELETE FROM CustomWorkTimeSettings WHERE UserId = @UserId;
";

            await using var db = await GetManicTimeDatabaseAsync(cancellationToken);
            // The whole batch goes as one text command with a single UserId parameter, and its
            // scalar result is ignored.
            await db.ComputeScalarAsync<object?>(query, new[] {new Parameter("UserId", userId)},
                InsufficientPermissionMessages(), CommandType.Text);
            // Called last, after every statement on this database has been issued.
            await db.ExecuteInTransactionAsync();
        }

        /// <summary>
        /// Removes the user's open timelines and timeline segments before the timelines themselves,
        /// each as a separate command with the same UserId parameter.
        /// </summary>
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            const string deleteOpenTimelineQuery = "DELETE FROM OpenTimelines WHERE UserId = @UserId";
            const string deleteTimelineSegmentsQuery = "DELETE FROM TimelineSegments WHERE UserId = @UserId";
            const string deleteTimelineQuery = "DELETE FROM Timelines WHERE UserId = @UserId";

            await using var db = await GetManicTimeDatabaseAsync(cancellationToken);
            await db.ComputeScalarAsync<object?>(deleteOpenTimelineQuery, new[] {new Parameter("UserId", userId)},
                InsufficientPermissionMessages(), CommandType.Text);
            
            await db.ComputeScalarAsync<object?>(deleteTimelineSegmentsQuery, new[] { new Parameter("UserId", userId) },
                InsufficientPermissionMessages(), CommandType.Text);

            await db.ComputeScalarAsync<object?>(deleteTimelineQuery, new[] {new Parameter("UserId", userId)},
                InsufficientPermissionMessages(), CommandType.Text);
            await db.ExecuteInTransactionAsync();
        }

        /// <summary>
        /// Storage configuration from which each delete method opens its database.
        /// </summary>
        private readonly Oblatix.ManicTime.Shared.StartupServices.StorageConfigurationStartupService _storage;

        /// <summary>Loads the server roles that the operation checks list.</summary>
        private Task Init(CancellationToken cancellationToken) => _serverRoleDatabase.InitAsync(cancellationToken);

        /// <summary>
        /// Includes deleted users; callers filter them out where needed.
        /// </summary>
        private Task<ServerUser[]> GetServerUsersAsync(CancellationToken cancellationToken) => _userDatabase.GetAllUsersAsync(cancellationToken);

        /// <summary>The user with that id; a missing user throws ArgumentNullException.</summary>
        private async Task<ServerUser> GetServerUserAsync(int userId, CancellationToken cancellationToken) =>
            (await _userDatabase.GetUsersAsync(cancellationToken, userId).ConfigureAwait(false)).SingleOrDefault()
            ?? throw new ArgumentNullException(nameof(userId), $"User with id {userId} could not be found.");

        /// <summary>
        /// Persists the given user, including fields changed only in memory, such as the cleared
        /// session secrets.
        /// </summary>
        private Task UpdateServerUserAsync(ServerUser user, CancellationToken cancellationToken) => _userDatabase.SaveAsync(user, cancellationToken);

        /// <summary>A user without a key stands for no one.</summary>
        private static bool IsAnonymous(ServerUser user) => string.IsNullOrEmpty(user.UserKey);

        /// <summary>Drops the user's token and cookie secret, so its sessions end.</summary>
        private static Task RevokeUserSessionAsync(ServerUser user)
        {
            user.Token = null;
            user.CookieSecret = null;
            return Task.CompletedTask;
        }

        /// <summary>Each operation on the user, and whether the current user may do it.</summary>
        private IEnumerable<(ServerUserOperation Operation, bool Allowed)> GetOperations(bool isUserCountBelowLicenseLimit, CancellationToken cancellationToken,
            ServerUser currentUser, List<ServerUser> allUsers, Dictionary<int, int> teamIndex, Dictionary<Oblatix.ManicTime.Server.Security.ServerRoles.ServerRole, int> rolesIndex, ServerUser user)
        {
            // The allowed set depends only on the authentication type in the current settings
            // snapshot, the current user's id, the license flag and the target user.
            var allowed = new UserAllowedOperationsBuilder(_globalAppSettings.GetSnapshot().AuthenticationType(), currentUser.UserId, isUserCountBelowLicenseLimit).GetAllowedOperations(user);
            // Pairs every value of ServerUserOperation with its flag, so callers get the full list
            // and filter it themselves; the Select is lazy and runs when they enumerate it.
            return Enum.GetValues<ServerUserOperation>().Select(operation => (operation, allowed.Contains(operation)));
        }

        /// <summary>
        /// Opens a new database on each call; the caller owns it and disposes it with await using.
        /// </summary>
        private Task<DataBase.SqlDatabase> GetManicTimeDatabaseAsync(CancellationToken cancellationToken) => DataBase.SqlDatabase.OpenAsync(_storage, cancellationToken);

        /// <summary>
        /// Builds a fresh one-message array on each call, which is passed along with every delete
        /// statement.
        /// </summary>
        private static string[] InsufficientPermissionMessages() => ["The server's database refused the change: its file is read-only or locked."];
    }
}
