using System.Net;
using System.Net.Http.Json;
using System.Xml;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class SignInTests
{
    [Fact]
    public async Task WithoutTokenTheAnswerLinksToTheTokenEndpoint()
    {
        using var server = new TestServer();
        // The Accept header asks for JSON so that the 401 body can be parsed for its links below.
        var response = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/ui-api/license") { Headers = { { "Accept", "application/json, text/json" } } });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        // The first link of the 401 body must point to the token endpoint on the server's own base
        // URL.
        var link = JObject.Parse(await response.Content.ReadAsStringAsync())["links"]![0]!;
        Assert.Equal(server.Url + "/api/token", (string)link["href"]!);
    }

    [Fact]
    public async Task FirstSignInCreatesTheFullAdminAndTokensOutliveARestart()
    {
        var settings = TestSettings.Create();
        HttpClient admin;
        using (var server = new TestServer(settings))
        {
            // This first sign-in creates the account. The later lower-case "admin" must reach that
            // same account, since only one user exists afterwards.
            Assert.Equal(HttpStatusCode.OK, (await server.SignInAsync("Admin", "pw")).StatusCode);
            admin = await server.ClientForAsync("admin", "pw");
            // A wrong password and an unknown name both answer 400, not 401.
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SignInAsync("Admin", "wrong")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SignInAsync("nobody", "pw")).StatusCode);
        }

        var services = TestContainer.Create(settings);
        var user = (await services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Single();
        Assert.Contains(user.UserId, (await services.GetRequiredService<ServerRoleDatabase>().GetAllAsync()).Single(r => r.Id == "FullAdmin").UserIds);
        // Data protection keys are kept as files under the data folder, and they must not load as
        // plain XML.
        var keys = Directory.GetFiles(Path.Combine(settings.GetSnapshot().DataDir(), WindowsIdentityProvider.DataProtectionDirName), "*.xml");
        Assert.NotEmpty(keys);
        Assert.ThrowsAny<XmlException>(() => new XmlDocument().Load(keys[0]));

        using (var restarted = new TestServer(settings))
        {
            // A new server on the same settings must accept the token issued before the restart,
            // which depends on those persisted keys.
            admin.BaseAddress = new Uri(restarted.Url);
            Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("/ui-api/license")).StatusCode);
        }
    }

    [Fact]
    public async Task AdministratorSavesTheTrialAndNoLicenceKey()
    {
        using var server = new TestServer();
        var admin = await server.ClientForAsync("admin", "pw");

        // An unknown licence type is answered 200 yet stores nothing, so the read still finds no
        // licence (204).
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "other" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync("/ui-api/license")).StatusCode);
        await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" });
        var trial = JObject.Parse(await admin.GetStringAsync("/ui-api/license"));
        Assert.Equal("trial", (string)trial["licenseType"]!);
        Assert.Equal(ConfigurationPair.Default.Options.DayLimit, (int?)trial["quantity"]);

        var check = await admin.GetAsync("/ui-api/license/check?licenseName=Someone&licenseKey=ABCD-EFGH");
        // The check counts as failed on either an error status or a non-null errorMessage.
        Assert.False(check.IsSuccessStatusCode && JObject.Parse(await check.Content.ReadAsStringAsync())["errorMessage"]!.Type == JTokenType.Null);
        await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "license", licenseName = "Someone", licenseKey = "ABCD-EFGH" });
        // A key that fails the check is not saved, so the trial remains.
        Assert.Equal("trial", (string)JObject.Parse(await admin.GetStringAsync("/ui-api/license"))["licenseType"]!);
    }

    [Fact]
    public async Task UserWithoutEditSettingsGetsEmptyAnswersAnd403()
    {
        using var server = new TestServer();
        await server.SignInAsync("admin", "pw");
        // A second container over the same settings writes to the data the running server reads.
        var users = TestContainer.Create(server.Settings).GetRequiredService<UserService>();
        await users.CreateUserAsync(new ManicTimeUser("user"), CancellationToken.None);
        // The user is created first and then given a password, token and cookie secret so that it
        // can sign in.
        await users.ResetPasswordHardAsync(new ManicTimeUser("user", password: "pw", token: "t", cookieSecret: "c"), CancellationToken.None);
        var user = await server.ClientForAsync("user", "pw");

        // Without the permission, reads answer empty (204, null errorMessage) and only the write
        // is refused.
        Assert.Equal(HttpStatusCode.NoContent, (await user.GetAsync("/ui-api/license")).StatusCode);
        Assert.Equal(JTokenType.Null, JObject.Parse(await user.GetStringAsync("/ui-api/license/check?licenseName=a&licenseKey=b"))["errorMessage"]!.Type);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).StatusCode);
    }
}
