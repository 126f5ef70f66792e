using Oblatix.ManicTime.Calculations;
using Oblatix.ManicTime.Communication.Notifications;
using Oblatix.ManicTime.Shared.Exceptions.Users;
using Oblatix.ManicTime.Shared.Interfaces;
using Oblatix.ManicTime.Shared.Models.Communication.Notifications;
using Oblatix.ManicTime.Shared.Models.Timelines;
using Oblatix.ManicTime.Shared.Models.Timelines.Extensions;
using Oblatix.ManicTime.Shared.Models.Users;
using Oblatix.ManicTime.Shared.Models.Users.Events;
using Oblatix.ManicTime.Shared.Models.Users.KeyValues;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.TimelineAPI.Exceptions;
using Oblatix.ManicTime.TimelineAPI.Interfaces;
using Client.Models.General;
using Oblatix.ManicTime.Server.Calculations;
using Oblatix.ManicTime.Server.Controllers.API;
using Oblatix.ManicTime.Server.Controllers.WebSite.User;
using Oblatix.ManicTime.Server.Exceptions;
using Oblatix.ManicTime.Server.Interfaces;
using Oblatix.ManicTime.Server.Models;
using Oblatix.ManicTime.Server.Models.Database.Locks;
using Oblatix.ManicTime.Server.Models.Database.Users;
using Oblatix.ManicTime.Server.Models.KeyValues;
using Oblatix.ManicTime.Shared.Models;
using Oblatix.ManicTime.Shared.Models.Configuration;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Enums.ClientEvents;
using Oblatix.ManicTime.Server.ClientEvents;
using Oblatix.ManicTime.Shared.Extensions;


namespace Oblatix.ManicTime.Server.Users;

/// <summary>Represents a service for ManicTime users.</summary>
public partial class UserService : IUserService
{
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("UserService.GetOrCreateUsersAsync");
        var users = new List<ServerUser>();
        foreach (var userSource in userSources)
        {
            var getOrCreateResult = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            users.Add(getOrCreateResult.ServerUser);
        }
        return users.ToArray();
    }

    /// <summary>Gets whether license supports adding user.</summary>
    /// <returns>True if server can add user; false otherwise.</returns>
    public async Task<bool> CanAddUserAsync(CancellationToken cancellationToken)
    {
        var license = _licenseReader.rix();

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        return users.Length < (license?.Options.zdx ?? 1);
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
