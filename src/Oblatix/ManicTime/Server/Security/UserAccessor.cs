using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.Authentication;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public interface IUserAccessor
{
    /// <summary>The signed-in user.</summary>
    ServerUser User { get; }
}

/// <summary>The user of the current user context, else of the request's user-id claim.</summary>
public class UserAccessor(IHttpContextAccessor httpContextAccessor, IUserDatabase userDatabase) : IUserAccessor
{
    public ServerUser User =>
        UserContext.Current?.User
        ?? (httpContextAccessor.HttpContext?.User.GetUserId() is { } userId
            ? userDatabase.GetUsersAsync(CancellationToken.None, userId).GetAwaiter().GetResult().Single()
            : throw new InvalidOperationException("No user is signed in."));
}
