using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Authentication;

namespace Oblatix.ManicTime.Server.Security;

public interface IAuthorizationTokenAccessor
{
    /// <summary>The caller's token: the operations of its server roles.</summary>
    AuthorizationToken Token { get; }
}

/// <summary>The signed-in user's token: every operation for a full admin, none otherwise.</summary>
public class AuthorizationTokenAccessor(IHttpContextAccessor httpContextAccessor, ServerRoleDatabase serverRoleDatabase) : IAuthorizationTokenAccessor
{
    public AuthorizationToken Token
    {
        get
        {
            if (httpContextAccessor.HttpContext?.User.GetUserId() is not { } userId)
                return AuthorizationToken.NotSet;
            var roles = serverRoleDatabase.GetAllAsync().GetAwaiter().GetResult().Where(r => r.UserIds.Contains(userId));
            return roles.Any(r => r.Id == ServerRoleId.FullAdmin.ToRoleId())
                ? new AuthorizationToken(Enum.GetValues<Operation>().ToHashSet())
                : AuthorizationToken.NotSet;
        }
    }
}

/// <summary>The caller may not do the operation; answered with 403.</summary>
public class AuthorizationException(Operation operation) : Exception($"Not authorized for {operation}.");
