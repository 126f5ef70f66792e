using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;


namespace Oblatix.ManicTime.Server.Users;

/// <summary>Represents a service for ManicTime users.</summary>
public partial class UserService : IUserService
{

    /// <summary>Gets whether license supports adding user.</summary>
    /// <returns>True if server can add user; false otherwise.</returns>
    public async Task<bool> CanAddUserAsync(CancellationToken cancellationToken)
    {
        var license = _licenseReader.Resolve();

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        return users.Length < (license?.Options.DayLimit ?? 1);
    }

    /// <summary>Locks user by given user type and key.</summary>
    /// <param name="user">User.</param>
    /// <param name="cancellationToken">Cancellation token, that is used to cancel asynchronous operation.</param>
    /// <returns>Locked user or null if user could not be found.</returns>
    /// <exception cref="OperationCanceledException">If <paramref name="cancellationToken"/> was requested to cancel before operation could be completed.</exception>
    /// <exception cref="ArgumentException">If user has no lock secret specified.</exception>
    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.LockUserAsync");

        var manicTimeUser = (ManicTimeUser)user;

        if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
            throw new ArgumentException("LockUser arguments are missing.");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        var serverUser = users.SingleOrDefault();
        if (serverUser == null)
            return null;

        serverUser = serverUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
        return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Removes all references to users marked as deleted.</summary>
    /// <param name="cancellationToken">Cancellation token, that is used to cancel asynchronous operation.</param>
    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.RemoveAllDeletedUserReferences");
        var deletedUsers = (await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false)).Where(a => a.Deleted);
        foreach (var deletedUser in deletedUsers)
        {
            await RemoveAllUserReferencesAsync(deletedUser, cancellationToken).ConfigureAwait(false);
        }
    }
}
