/*
 * Gets the allowed operations for one user by passing it as a one-element array to the batch
 * overload. Single throws unless the result holds exactly one entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
        {
            var result = await userService.GetAllowedOperationsAsync(new[] {user}, currentUserId, cancellationToken).ConfigureAwait(false);
            return result.Single().Value;
        }
    }
}
