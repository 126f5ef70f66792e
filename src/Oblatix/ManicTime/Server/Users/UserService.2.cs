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
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            var realUser = await GetServerUserAsync(manicTimeUser.UserId, cancellationToken);
            // to prevent calling this function from an active session/login
            if (realUser.Authority == Authority.Anonymous)
            {
                await SetPasswordResetSecretAsync(realUser);
            }
            return realUser;
        }

        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            var realUser = await GetServerUserAsync(manicTimeUser.UserId, cancellationToken);
            // to prevent calling this function from an active session/login
            if (realUser.Authority == Authority.Anonymous)
            {
                // Both secrets must be non-null before comparing, because Encoding.UTF8.GetBytes
                // throws ArgumentNullException on a null string.
                if (realUser.PasswordResetSecret != null && manicTimeUser.PasswordResetSecret != null
                    && PasswordResetSecretsMatch(realUser.PasswordResetSecret, manicTimeUser.PasswordResetSecret))
                {
                    // The stored secret is handled before the new password is written; keep this
                    // order when changing the flow.
                    await SetPasswordResetSecretAsync(realUser);
                    await SetPasswordAsync(realUser, manicTimeUser.Password);
                }
                else if(realUser.PasswordResetSecret != null || manicTimeUser.PasswordResetSecret != null)
                {
                    Log.Warning(CultureInfo.InvariantCulture, "Password reset failed for user {UserId}: Reset secret in database does not match the proposed one", realUser.Id);
                }
            }
            return realUser;
        }

        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            var realUser = await GetServerUserAsync(manicTimeUser.UserId, cancellationToken);
            // to prevent calling this function from an active session/login
            if (realUser.Authority == Authority.Anonymous)
            {
                if (realUser.PasswordResetSecret != null && manicTimeUser.PasswordResetSecret != null
                    && PasswordResetSecretsMatch(realUser.PasswordResetSecret, manicTimeUser.PasswordResetSecret))
                {
                    await SetPasswordResetSecretAsync(realUser);
                    await SetPasswordAsync(realUser, manicTimeUser.Password);
                }
                else if(realUser.PasswordResetSecret != null || manicTimeUser.PasswordResetSecret != null)
                {
                    Log.Warning(CultureInfo.InvariantCulture, "Password reset failed for user {UserId}: Reset secret in database does not match the proposed one", realUser.Id);
                }
            }
            return realUser;
        }

        private static bool PasswordResetSecretsMatch(string stored, string proposed)
        {
            // Comparison time does not depend on how many leading bytes match. Secrets of
            // different lengths return false at once.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(proposed));
        }

        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            var user = (await GetServerUserAsync(userId, cancellationToken));
            user.Email = email;
            await UpdateServerUserAsync(user, cancellationToken);
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            await using var db = await GetManicTimeDatabaseAsync(cancellationToken);
            // datediff counts hour boundaries crossed, not elapsed hours. A secret made at 09:50
            // is first selected at 10:00 the next day (25 boundaries), not at 09:50.
            var expired =
                await db.QueryLazyAsync<ServerUserData>(
                    $"select Id from ServerUsers where datediff(hour, PasswordResetSecretGeneratedTime, getutcdate()) > 24 and PasswordResetSecretGeneratedTime is not null",
                    cancellationToken);

            // Runs with at most 10 users processed at once. Each user is fetched again and saved
            // separately.
            await expired.AsyncParallelForEach(async id =>
            {
                try
                {
                    var user = await GetServerUserAsync(id.Id, cancellationToken);
                    user.PasswordResetSecret = null;
                    await UpdateServerUserAsync(user, cancellationToken);
                }
                catch (ArgumentNullException e)
                {
                    Log.Information(e, "can't remove expired password resets because the user was removed already");
                }
            }, cancellationToken, 10);
        }

        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            var user = await GetServerUserAsync(userId, cancellationToken);
            user.MailError = mailError;
            await UpdateServerUserAsync(user, cancellationToken);
        }

        public IUserSource CreateUserSource(string username, string displayName = null, string password = null, string token = null,
            string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
        {
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret,
                passwordResetSecret);
        }

        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            var user = await GetServerUserAsync(serverUser.Id, cancellationToken);
            // Anonymous users come back unchanged. Nothing is revoked or saved for them.
            if (IsAnonymous(user))
                return user;
            user.Active = false;
            await RevokeUserSessionAsync(user);
            await UpdateServerUserAsync(user, cancellationToken);
            return user;
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            await Init(cancellationToken);
            var allUsers = await GetServerUsersAsync(cancellationToken);
            var limit = await _licenseRepository.GetLicenseLimitForActiveUser();
            // True while active, non-deleted users do not exceed the limit. With 10 such users and
            // a limit of 10 it is still true.
            var usersCount = allUsers.Where(s => s.Active).Where(s => !s.Deleted).Count();
            return usersCount <= limit;
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default)
        {
            await Init(cancellationToken);
            var user = await GetServerUserAsync(currentUserId, cancellationToken);
            // Deleted users are left out, so they never count as team members or peers when
            // operations are decided.
            var allUsers = (await GetServerUsersAsync(cancellationToken)).Where(u => !u.Deleted)
                .ToList();
            var limitReached = await IsUserCountBelowLicenseLimitAsync(cancellationToken);

            // Maps each team of the current user to its position. ToDictionary throws if the same
            // team appears twice, and likewise for roles below.
            var teamIndex = user.GetTeams()
                .Select((team, index) => new
                {
                    Team = team, Index = index
                })
                .ToDictionary(a => a.Team, a => a.Index);
            var rolesIndex = _serverRoleRepository.List()
                .Select((role, index) => new
                {
                    Role = role, Index = index
                })
                .ToDictionary(a => a.Role, a => a.Index);

            var result = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();
            foreach (var serverUser in users)
            {
                var operations = SetOperations(limitReached, cancellationToken, user, allUsers, teamIndex, rolesIndex,
                    serverUser);
                // Keyed by user Id. A user passed twice keeps the set from its last occurrence.
                result[serverUser.Id] = operations.Where(o => o.Allowed).Select(o => o.Operation).ToHashSet();;
            }

            return result;
        }

        public async Task<bool> CheckAllowedOperationsAsync(ServerUser user, int currentUserId, ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken = default)
        {
            await Init(cancellationToken);

            var current = await GetServerUserAsync(currentUserId, cancellationToken);
            var allUsers = (await GetServerUsersAsync(cancellationToken)).Where(u => !u.Deleted)
                .ToList();
            var limitReached = await IsUserCountBelowLicenseLimitAsync(cancellationToken);

            var teamIndex = current.GetTeams()
                .Select((team, index) => new
                {
                    Team = team, Index = index
                })
                .ToDictionary(a => a.Team, a => a.Index);
            var rolesIndex = _serverRoleRepository.List()
                .Select((role, index) => new
                {
                    Role = role, Index = index
                })
                .ToDictionary(a => a.Role, a => a.Index);

            var operations = SetOperations(limitReached, cancellationToken, current, allUsers, teamIndex, rolesIndex,
                user);
            // Builds the same inputs as GetAllowedOperationsAsync for one user, so both answer
            // alike for the same pair of users.
            return operations.Where(o => o.Allowed).Select(o => o.Operation).Contains(serverUserOperation);
        }

        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            // remove user from roles
            await _serverRoleRepository.RemoveUserFromAllRolesAsync(user);
            // remove user from teams
            var allTeams = await _serverTeamRepository.ListAsync();
            // Every team on the server is visited, not only those listing the user, so a
            // membership is cleared wherever it exists.
            await allTeams.AsyncParallelForEach(async team => { await _serverTeamRepository.RemoveUserFromTeamAsync(user, team); }, cancellationToken);
            // remove user's teams
            var allParticipatedTeams = await _serverTeamRepository.ListAsync(user);
            await allParticipatedTeams.AsyncParallelForEach(async team => { await _serverTeamRepository.RemoveMemberFromTeamAsync(user, team); }, cancellationToken);
            // remove user connected sessions
            await _serverUserSessionRepository.RemoveUserConnectedSessionsAsync(user);
            // remove sharings
            var allShareables = _sharingService.ListShareables();
            // Every shareable is visited, since the user may be a recipient of any of them.
            await allShareables.AsyncParallelForEach(async shareablt => { await _sharingService.RemoveUserFromShareableAsync(user, shareablt); }, cancellationToken);
            // remove user my sharings (his teammates settings)
            await _sharingService.RemoveAllSharingsQueryAsync(user);
        }

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            // Child tables are emptied first. Their subqueries read Ids from
            // CustomWorkTimeSettings and would match nothing once that table is cleared.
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
            await db.ComputeScalarAsync<object?>(query, new[] {new Parameter("UserId", userId)},
                InsufficientPermissionMessages(), CommandType.Text);
            await db.ExecuteInTransactionAsync();
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // Rows are deleted in this order, with Timelines last, after the open timelines and
            // segments of the same user.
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
    }
}
