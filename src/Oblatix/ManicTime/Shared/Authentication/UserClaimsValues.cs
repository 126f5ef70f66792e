namespace Oblatix.ManicTime.Shared.Authentication;

/// <summary>The claims of a signed-in user.</summary>
public static class UserClaimsValues
{
    public const string UserIdClaimType = "userId";
}
