using System.Security.Claims;

namespace Oblatix.ManicTime.Shared.Authentication;

/// <summary>The claims of a signed-in user.</summary>
public static class UserClaimsValues
{
    public const string UserIdClaimType = "userId";

    /// <summary>The signed-in user's id; null when no user is signed in.</summary>
    public static int? GetUserId(this ClaimsPrincipal? principal) =>
        int.TryParse(principal?.FindFirst(UserIdClaimType)?.Value, out var userId) ? userId : null;
}
