using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class UserServiceTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own container.
    /// </summary>
    private readonly IServiceProvider _services = TestContainer.Create(TestSettings.Create());
    private UserService Users => _services.GetRequiredService<UserService>();
    private IUserDatabase Database => _services.GetRequiredService<IUserDatabase>();

#pragma warning disable CA1416 // WindowsUser is only a user source here; nothing Windows-only is called.
    private static WindowsUser WindowsSource(string sid, string name) =>
        new(sid, @"DOMAIN\" + name, (_, _) => Task.FromResult(new UserDetails(name.ToUpperInvariant(), name + "@example.com")));
#pragma warning restore CA1416

    private async Task<ServerUser> CreateUnlockedAsync(string username, string password = "secret")
    {
        await Users.CreateUserAsync(new ManicTimeUser(username, username, lockSecret: "lock"), CancellationToken.None);
        // The lock secret matches the one given at creation, so the unlock does not return null.
        return (await Users.UnlockUserAsync(new ManicTimeUser(username, password: password, token: "t", cookieSecret: "c", lockSecret: "lock"), CancellationToken.None))!;
    }

    [Fact]
    public async Task GetOrCreateCreatesOnceAndArchivesPastTheUserLimit()
    {
        var users = await Users.GetOrCreateUsersAsync([WindowsSource("S-1", "alice"), WindowsSource("S-1", "alice"), WindowsSource("S-2", "bob"), WindowsSource("S-3", "carol")], CancellationToken.None);

        // The same SID given twice resolves to one user.
        Assert.Equal(users[0].UserId, users[1].UserId);
        Assert.Equal(("ALICE", "alice@example.com"), (users[0].DisplayName, users[0].Email));
        // These settings allow a single active user, so the repeated alice stays active while bob
        // and carol are created archived.
        Assert.Equal([true, false, false], users.Skip(1).Select(u => u.Active));
        Assert.True((await Users.GetOrCreateUserAsync(WindowsSource("S-4", "dan"), CancellationToken.None)).CreateNew);
        Assert.False((await Users.GetOrCreateUserAsync(WindowsSource("S-4", "dan"), CancellationToken.None)).CreateNew);
        // A ManicTime user that does not exist throws instead of being created.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.GetOrCreateUserAsync(new ManicTimeUser("nobody"), CancellationToken.None));
    }

    [Fact]
    public async Task PasswordUserIsLockedUntilUnlockedAndTheFirstIsFullAdmin()
    {
        var first = await Users.CreateUserAsync(new ManicTimeUser("Admin", lockSecret: "lock"), CancellationToken.None);
        var second = await Users.CreateUserAsync(new ManicTimeUser("Other", lockSecret: "lock"), CancellationToken.None);
        // Only the first created user joins the FullAdmin role.
        Assert.Equal([first.UserId], (await _services.GetRequiredService<ServerRoleDatabase>().GetAllAsync()).Single(r => r.Id == "FullAdmin").UserIds);
        Assert.NotNull(first.LockSecret);

        // Lookup ignores case ("admin" finds "Admin"). A wrong lock secret returns null rather
        // than throwing.
        Assert.Null(await Users.UnlockUserAsync(new ManicTimeUser("admin", password: "pw", token: "t", cookieSecret: "c", lockSecret: "wrong"), CancellationToken.None));
        var unlocked = await Users.UnlockUserAsync(new ManicTimeUser("admin", password: "pw", token: "t", cookieSecret: "c", lockSecret: "lock"), CancellationToken.None);
        Assert.Null(unlocked!.LockSecret);
        Assert.True(new PasswordHasher().VerifyHashedPassword(unlocked.Password, "pw"));

        var locked = await Users.LockUserAsync(new ManicTimeUser("other", lockSecret: "again"), CancellationToken.None);
        // The lock secret is stored encrypted and decrypts back to the given value.
        Assert.Equal("again", TripleDesCipher.Decrypt(locked!.LockSecret!));
        // Unlocking without password, token and cookie secret is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.UnlockUserAsync(new ManicTimeUser("other", lockSecret: "again"), CancellationToken.None));
    }

    [Fact]
    public async Task ForgottenPasswordIsResetOnlyWithItsSecret()
    {
        await CreateUnlockedAsync("ann");
        Assert.NotNull(await Users.ForgetPasswordAsync(new ManicTimeUser("ann", passwordResetSecret: "reset") { PasswordResetDate = DateTime.Now }, CancellationToken.None));

        Assert.Null(await Users.ResetPasswordAsync(new ManicTimeUser("ann", password: "new", token: "t", cookieSecret: "c", passwordResetSecret: "wrong"), CancellationToken.None));
        var reset = await Users.ResetPasswordAsync(new ManicTimeUser("ann", password: "new", token: "t", cookieSecret: "c", passwordResetSecret: "reset"), CancellationToken.None);
        Assert.True(new PasswordHasher().VerifyHashedPassword(reset!.Password, "new"));
        Assert.Null(reset.PasswordResetSecret);

        // A hard reset sets the password without any reset secret.
        var hard = await Users.ResetPasswordHardAsync(new ManicTimeUser("ann", password: "hard", token: "t", cookieSecret: "c"), CancellationToken.None);
        Assert.True(new PasswordHasher().VerifyHashedPassword(hard!.Password, "hard"));
        // Forgetting a password needs a reset secret.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.ForgetPasswordAsync(new ManicTimeUser("ann"), CancellationToken.None));
    }

    [Fact]
    public async Task UserDetailsChange()
    {
        var ann = await CreateUnlockedAsync("ann");
        await Users.ChangeUserEmailAsync(ann.UserId, "Ann@Example.com", CancellationToken.None);
        var changed = (await Database.GetUsersAsync(CancellationToken.None, ann.UserId)).Single();
        // Username keeps the given case, while UserKey is stored in lower case.
        Assert.Equal(("Ann@Example.com", "ann@example.com"), (changed.Username, changed.UserKey));
        Assert.NotNull(await Users.GetAsync(new ManicTimeUser("Ann@Example.com"), CancellationToken.None));
        await Assert.ThrowsAsync<Oblatix.ManicTime.Server.NotFoundException>(() => Users.ChangeUserEmailAsync(99, "x", CancellationToken.None));

        var invited = await Users.CreateUserAsync(new ManicTimeUser("invited", lockSecret: "lock"), CancellationToken.None);
        await Users.SetMailErrorAsync(invited.UserId, "bounced", CancellationToken.None);
        Assert.Equal("bounced", (await Database.GetUsersAsync(CancellationToken.None, invited.UserId)).Single().MailError);
        // A mail error can only be set on a user who is still locked; an unlocked user throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(ann.UserId, "bounced", CancellationToken.None));

        Assert.Equal(7, (await Users.SetPrimaryTeamAsync(ann.UserId, 7))!.PrimaryTeamId);
        Assert.False((await Users.DeactivateUserAsync(invited, CancellationToken.None))!.Active);
        var deactivated = await Users.DeactivateAsync(changed, CancellationToken.None);
        // Deactivation also clears the token.
        Assert.Equal((false, null), (deactivated.Active, deactivated.Token));
    }

#pragma warning disable CA1416 // the directory is a table here, so nothing Windows-only runs.
    [Fact]
    public async Task DirectoryUpdateTakesBlankLastNames()
    {
        var wanda = await Database.SaveAsync(ServerUser.CreateNew("Windows", "S-10", @"DOMAIN\wanda", "wanda", null), CancellationToken.None);
        var will = await Database.SaveAsync(ServerUser.CreateNew("Windows", "S-11", @"DOMAIN\will", "will", null), CancellationToken.None);
        var directory = new TableWindowsUserFinder(new()
        {
            ["S-10"] = new UserDetails("Wanda", null) { FirstName = "Wanda", LastName = " " },
            ["S-11"] = new UserDetails("Will Smith", null) { FirstName = "Will", LastName = "Smith" },
        });

        // Passing the table here replaces the registered user finder for this one service
        // instance.
        await ActivatorUtilities.CreateInstance<UserService>(_services, directory).UpdateUserDetailsFromActiveDirectoryAsync([wanda, will], CancellationToken.None);

        var saved = await Database.GetUsersAsync(CancellationToken.None, wanda.UserId, will.UserId);
        // A whitespace-only last name does not stop the directory update; the first names are
        // still saved.
        Assert.Equal(["Wanda", "Will"], saved.OrderBy(u => u.UserId).Select(u => u.FirstName));
    }

    private sealed class TableWindowsUserFinder(Dictionary<string, UserDetails> table) : IWindowsUserFinder
    {
        public WindowsUser Find(string username) => null!;

        /// <summary>
        /// Only SIDs in the table resolve; any other throws from the dictionary lookup.
        /// </summary>
        public WindowsUser FindBySecurityId(string securityIdentifier) =>
            new(securityIdentifier, null!, (sid, _) => Task.FromResult(table[sid]));
    }
#pragma warning restore CA1416

    [Fact]
    public async Task LicenceLimitAndAllowedOperations()
    {
        var admin = await CreateUnlockedAsync("admin");
        // One user already reaches the limit in these settings; the next create still succeeds, so
        // the limit does not block creation.
        Assert.False(await Users.IsUserCountBelowLicenseLimitAsync());
        Assert.False(await Users.CanAddUserAsync(CancellationToken.None));
        var other = await CreateUnlockedAsync("other");

        var operations = await Users.GetAllowedOperationsAsync(other, admin.UserId);
        Assert.Equal([ServerUserOperation.Edit, ServerUserOperation.ChangePassword, ServerUserOperation.Archive, ServerUserOperation.Delete], operations.Order());
        // Users cannot delete or archive themselves.
        Assert.DoesNotContain(ServerUserOperation.Delete, await Users.GetAllowedOperationsAsync(admin, admin.UserId));
        Assert.True(await Users.CanUserAsync(admin.UserId, other, ServerUserOperation.Delete, CancellationToken.None));
        Assert.False(await Users.CheckAllowedOperationsAsync(admin, admin.UserId, ServerUserOperation.Archive));

        var archived = await Database.SaveAsync(other.Archive(), CancellationToken.None);
        // Unarchiving is refused while the active admin fills the licence limit, and allowed once
        // the admin is archived.
        Assert.False(await Users.CheckAllowedOperationsAsync(archived, admin.UserId, ServerUserOperation.Unarchive));
        await Database.SaveAsync(admin.Archive(), CancellationToken.None);
        Assert.True(await Users.CheckAllowedOperationsAsync(archived, admin.UserId, ServerUserOperation.Unarchive));
    }

    [Fact]
    public async Task ExpiredResetsAreRemovedAndDuplicateUsernamesRenamed()
    {
        // A reset two days old is removed and one an hour old is kept, so the expiry lies between
        // the two.
        var old = await Database.SaveAsync(ServerUser.CreateNew("ManicTime", "old", "old", "Old", null).ForgetPassword("s", DateTime.Now.AddDays(-2)), CancellationToken.None);
        var fresh = await Database.SaveAsync(ServerUser.CreateNew("ManicTime", "fresh", "fresh", "Fresh", null).ForgetPassword("s", DateTime.Now.AddHours(-1)), CancellationToken.None);
        await Users.RemoveAllExpiredPasswordResetsAsync();
        var after = await Database.GetAllUsersAsync(CancellationToken.None);
        Assert.Null(after.Single(u => u.UserId == old.UserId).PasswordResetSecret);
        Assert.NotNull(after.Single(u => u.UserId == fresh.UserId).PasswordResetSecret);

        await Database.SaveAsync(ServerUser.CreateNew("ManicTime", "k1", "bob", "Bob", null), CancellationToken.None);
        await Database.SaveAsync(ServerUser.CreateNew("ManicTime", "k2", "Bob", "Bob", null), CancellationToken.None);
        await Database.SaveAsync(ServerUser.CreateNew("ManicTime", "k3", "BOB", "Bob", null), CancellationToken.None);
        await Users.RenameDuplicateUsernames(CancellationToken.None);
        // Names differing only in case collide: the first saved "bob" keeps its name, later ones
        // get "_old", then "_old1". Ordinal order puts upper case first.
        Assert.Equal(["BOB_old1", "Bob_old", "bob"], (await Database.GetAllUsersAsync(CancellationToken.None)).Select(u => u.Username).Where(n => n.StartsWith("b", StringComparison.OrdinalIgnoreCase)).Order(StringComparer.Ordinal));
    }
}
