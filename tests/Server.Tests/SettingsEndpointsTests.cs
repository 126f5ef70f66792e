using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Authentication;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class SettingsEndpointsTests
{
    /// <summary>
    /// ToDictionary throws if a field name repeats.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string, string)[] fields) => new(fields.ToDictionary(f => f.Item1, f => f.Item2));

    private static async Task SetAsync(TestServer server, string key, object value)
    {
        using var updater = await server.Settings.GetUpdaterAsync();
        updater.Set(key, value);
        await updater.CommitAsync();
    }

    private static async Task<ServerUser> CreateUserAsync(IServiceProvider services, string name, string? lockSecret = null)
    {
        var users = services.GetRequiredService<UserService>();
        await users.CreateUserAsync(new ManicTimeUser(name), CancellationToken.None);
        // The hard reset gives the new user the password "pw", so a client can sign in as that
        // user.
        var user = await users.ResetPasswordHardAsync(new ManicTimeUser(name, password: "pw", token: "t", cookieSecret: "c"), CancellationToken.None);
        // Locking comes after the password is set, so the locked user still has credentials.
        return lockSecret == null ? user! : (await users.LockUserAsync(new ManicTimeUser(name, lockSecret: lockSecret), CancellationToken.None))!;
    }

    [Fact]
    public async Task ScreenshotSettingsAreShownAndStored()
    {
        using var server = new TestServer();
        var admin = await server.ClientForAsync("admin", "pw");
        await admin.PostAsync("/ui-api/screenshotsSettings", Form(("screenshotsEnabled", "true"), ("path", "/shots"), ("isPathDefault", "false"), ("daysLimitValue", "30")));
        Assert.Equal(new JObject { ["enabled"] = true, ["dir"] = "/shots", ["keepDays"] = 30 }, JObject.Parse(await admin.GetStringAsync("/ui-api/screenshotsSettings")));

        // A post with only the flag keeps the stored dir and keepDays.
        await admin.PostAsync("/ui-api/screenshotsSettings", Form(("screenshotsEnabled", "false")));
        Assert.Equal(new JObject { ["enabled"] = false, ["dir"] = "/shots", ["keepDays"] = 30 }, JObject.Parse(await admin.GetStringAsync("/ui-api/screenshotsSettings")));

        await SetAsync(server, "authentication.type", "OpenIdConnect");
        await admin.PostAsync("/ui-api/screenshotsSettings", Form(("screenshotsEnabled", "true"), ("isPathDefault", "true")));
        // Under OpenIdConnect the settings read as disabled with nulls, whatever was posted.
        Assert.Equal(new JObject { ["enabled"] = false, ["dir"] = null, ["keepDays"] = null }, JObject.Parse(await admin.GetStringAsync("/ui-api/screenshotsSettings")));

        // A second container on the same settings creates the user that the running server then
        // sees.
        await CreateUserAsync(TestContainer.Create(server.Settings), "user");
        var user = await server.ClientForAsync("user", "pw");
        // Only admins may read these settings.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/ui-api/screenshotsSettings")).StatusCode);
    }

    [Fact]
    public async Task SetupGivesTheDeploymentContentAndTheTrackerSettingsFile()
    {
        using var server = new TestServer();
        var admin = await server.ClientForAsync("admin", "pw");
        // GET gives 404 until deployment content is set, while POST already gives a default file.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/ui-api/setup")).StatusCode);

        var file = await admin.PostAsync("/ui-api/setup", null);
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", file.Content.Headers.ContentDisposition!.ToString());
        var text = await file.Content.ReadAsStringAsync();
        // The file is indented by two spaces.
        Assert.Contains("\n  \"server\"", text);
        Assert.Equal(new JObject { ["server"] = new JObject { ["url"] = server.Url }, ["_override"] = "forbid" }, JObject.Parse(text));

        await SetAsync(server, "deployment.content", new DeploymentFileDto { Server = new ClientSettingsServerDto { Url = "https://tracking.example", Password = "p" } });
        // Once deployment content is set, GET and POST both return it.
        Assert.Equal("https://tracking.example", (string)JObject.Parse(await admin.GetStringAsync("/ui-api/setup"))["server"]!["url"]!);
        Assert.Equal("https://tracking.example", (string)JObject.Parse(await (await admin.PostAsync("/ui-api/setup", null)).Content.ReadAsStringAsync())["server"]!["url"]!);

        await CreateUserAsync(TestContainer.Create(server.Settings), "user");
        var user = await server.ClientForAsync("user", "pw");
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/ui-api/setup", null)).StatusCode);
    }

    [Fact]
    public async Task CheckUserTellsValidLockedAndInvalid()
    {
        using var server = new TestServer();
        var admin = await server.ClientForAsync("admin", "pw");
        await CreateUserAsync(TestContainer.Create(server.Settings), "locked", lockSecret: "lock");
        async Task<ClientValidStatus> CheckAsync(string query) => (ClientValidStatus)int.Parse(await admin.GetStringAsync("/ui-api/setup/checkUser?" + query));

        // An empty username is Invalid.
        Assert.Equal(ClientValidStatus.Invalid, await CheckAsync("clientUsername="));
        // "Admin" matches the user admin, so the lookup ignores case.
        Assert.Equal(ClientValidStatus.Valid, await CheckAsync("clientUsername=Admin"));
        Assert.Equal(ClientValidStatus.Locked, await CheckAsync("clientUsername=locked"));
        Assert.Equal(ClientValidStatus.Invalid, await CheckAsync("clientUsername=nobody"));
        await CreateUserAsync(TestContainer.Create(server.Settings), "user");
        var user = await server.ClientForAsync("user", "pw");
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/ui-api/setup/checkUser?clientUsername=Admin")).StatusCode);
        await SetAsync(server, "authentication.type", "Windows");
        // Under Windows authentication, an unknown DOMAIN\ name stays Invalid even when a password
        // update is asked for.
        Assert.Equal(ClientValidStatus.Invalid, await CheckAsync(@"clientUsername=DOMAIN\bob&updateClientPassword=true&clientPassword=x"));
    }

    [Fact]
    public async Task VisibleUsersFollowPermissionTeamsAndTenancy()
    {
        var settings = TestSettings.Create();
        var services = TestContainer.Create(settings);
        var admin = await CreateUserAsync(services, "admin");
        var viewer = await CreateUserAsync(services, "viewer");
        var member = await CreateUserAsync(services, "member");
        await CreateUserAsync(services, "stranger");
        // viewer manages the team and member belongs to it, while stranger is in no team.
        await services.GetRequiredService<TeamDatabase>().SaveAsync(new Team(0, "Team", [new TeamMember(viewer.UserId, IsManager: true), new TeamMember(member.UserId)]), CancellationToken.None);
        async Task<int[]> VisibleToAsync(ServerUser caller, int[]? ids = null)
        {
            // HttpContextAccessor keeps the context in a static AsyncLocal, so this new instance
            // sets the context the checker reads.
            new HttpContextAccessor().HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(UserClaimsValues.UserIdClaimType, caller.UserId.ToString())], "test")) };
            // A null id list means all users.
            return (await services.GetRequiredService<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(ids!)).Select(u => u.UserId).Order().ToArray();
        }

        // The user named admin sees all four users.
        Assert.Equal(4, (await VisibleToAsync(admin)).Length);
        Assert.Equal([viewer.UserId, member.UserId], await VisibleToAsync(viewer));
        // The ids asked for are limited to the users the caller can see.
        Assert.Equal([viewer.UserId], await VisibleToAsync(viewer, [viewer.UserId, admin.UserId]));
        // An empty id list gives no users, not all of them.
        Assert.Empty(await VisibleToAsync(admin, []));

        using (var updater = await settings.GetUpdaterAsync())
        {
            updater.Set("multitenancy.enabled", true);
            await updater.CommitAsync();
        }

        // With multitenancy on, admin sees only itself.
        Assert.Equal([admin.UserId], await VisibleToAsync(admin));
    }
}
