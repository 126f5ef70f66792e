using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Authentication;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Signs a password user in with the password grant and answers with a bearer token. While the
/// server has no user, the first sign-in creates that user with that password.
/// </summary>
[Route("api/token")]
public class TokenController(IUserDatabase userDatabase, UserService userService, PasswordHasher passwordHasher, TokenGenerator tokenGenerator, DocumentDatabase documentDatabase) : Controller
{
    [HttpPost]
    public async Task<IActionResult> Post([FromForm(Name = "grant_type")] string? grantType, [FromForm] string? username, [FromForm] string? password, CancellationToken cancellationToken)
    {
        if (grantType != "password" || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return BadRequest(new { error = "invalid_request" });

        var user = (await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", username.ToLower()), cancellationToken)).SingleOrDefault();
        if (user == null && (await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken)).Length == 0)
        {
            await userService.CreateUserAsync(new ManicTimeUser(username), cancellationToken);
            user = await userService.ResetPasswordHardAsync(new ManicTimeUser(username, password: password, token: tokenGenerator.Generate(), cookieSecret: tokenGenerator.Generate()), cancellationToken);
        }

        if (user == null || user.LockSecret != null || !passwordHasher.VerifyHashedPassword(user.Password, password))
            return BadRequest(new { error = "invalid_grant" });

        await documentDatabase.PutAsync("authenticationTokens", Guid.NewGuid().ToString("N"), new { user.UserId, IssuedUtc = DateTime.UtcNow }, cancellationToken);
        var identity = new ClaimsIdentity([new Claim(UserClaimsValues.UserIdClaimType, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)], BearerTokenDefaults.AuthenticationScheme);
        return SignIn(new ClaimsPrincipal(identity), BearerTokenDefaults.AuthenticationScheme);
    }
}
