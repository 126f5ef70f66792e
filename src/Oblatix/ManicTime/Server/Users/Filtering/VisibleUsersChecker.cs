/*
 * Decides which users the current user may see, optionally limited to a given list of IDs. A null
 * list means all users, and an empty list returns nothing. With multitenancy enabled, only the
 * current user can be returned. Otherwise the users are loaded from the database and returned in
 * full when the token grants ViewUsers; if it does not, they are cut down to the team members the
 * current user is authorized for, plus the current user.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Multitenancy;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering
{
    public class VisibleUsersChecker
    {
        #region Constructor and fields

        private readonly IUserAccessor _userAccessor;
        private readonly IUserDatabase _userDatabase;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly TeamMembersChecker _teamMembersChecker;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings, TeamMembersChecker teamMembersChecker)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userAccessor = userAccessor;
            _userDatabase = userDatabase;
            _multitenancySettings = multitenancySettings;
            _teamMembersChecker = teamMembersChecker;
        }

        #endregion

        public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
        {
            return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[] userIdsToCheck, CancellationToken cancellationToken = default)
        {
            // Null passes this check, because null?.Length is null rather than zero.
            if(userIdsToCheck?.Length == 0)
            {
                return [];
            }

            if(_multitenancySettings.Enabled)
            {
                return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId) ? [_userAccessor.User] : [];
            }

            // A request about the current user alone skips the database and the authorization
            // checks.
            if(userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
            {
                return [_userAccessor.User];
            }

            var users = userIdsToCheck == null ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false) : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);
            if(_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
            {
                return users;
            }
            var otherTeamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);

            // Example: IDs [3, 5, 8], current user 3, and authorized team member 5 give the set
            // {5, 3}, so users 3 and 5 are returned if the database found them, and 8 is dropped.
            var returnUserIds = otherTeamMembers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();
            return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
        }
    }
}
