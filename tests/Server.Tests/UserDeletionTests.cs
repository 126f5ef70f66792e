using System.Collections.Immutable;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class UserDeletionTests
{
    private readonly GlobalAppSettings _settings = TestSettings.Create();
    private readonly IServiceProvider _services;

    public UserDeletionTests() => _services = TestContainer.Create(_settings);

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Puts one record of the user into every store that RecordsOfAsync counts, so a seeded user
    /// reads 1 in each. Document keys use the name or the id, so two seeded users do not overwrite
    /// each other.
    /// </summary>
    private async Task<int> SeedUserAsync(string name)
    {
        var user = await Get<UserService>().CreateUserAsync(new ManicTimeUser(name), CancellationToken.None);
        var id = user.UserId;
        await Get<ServerRoleDatabase>().AddUserToRoleAsync("FullAdmin", id, CancellationToken.None);
        var documents = Get<DocumentDatabase>();
        await documents.PutAsync("leaves", id.ToString(), new Leave(id, id, 1, new DateOnly(2026, 1, 1), new DateOnly(2026, 1, 2)));
        await Get<AnnualLeaveDatabase>().SaveAsync(new AnnualLeave(0, id, 2026, 1, 20, true), CancellationToken.None);
        await documents.PutAsync("notifications", name, new Notification(name, id, "hello"));
        var rules = ImmutableDictionary<long, ImmutableArray<CategoryRule>>.Empty.Add(id, [new CategoryRule(id, "Work")]);
        await documents.PutAsync("assignments", name, new { Assignment = new Assignment(name, id), Mappings = new TimelineMappings(rules) });
        // The user id doubles as the CustomWorkTimeSettings id, which CountAsync relies on for the
        // child tables.
        await ExecuteAsync($"INSERT INTO CustomWorkTimeSettings (Id, UserId) VALUES ({id}, {id}); INSERT INTO CustomWorkDays (CustomWorkTimeSettingsId) VALUES ({id}); INSERT INTO CustomWorkTimeSettingsCustomWorkPeriod (CustomWorkTimeSettingsId) VALUES ({id});" +
                           $"INSERT INTO Timelines VALUES ('{name}-timeline', {id}, 'ManicTime/Tags', 'PC'); INSERT INTO TimelineSegments (TimelineKey, UserId) VALUES ('{name}-timeline', {id}); INSERT INTO OpenTimelines (TimelineKey, UserId) VALUES ('{name}-timeline', {id});");
        using (var updater = await _settings.GetUpdaterAsync([SettingsScopes.User(id)]))
        {
            updater.Set("reports.favourite", "week");
            // Appends to the current list so that entries of users seeded earlier stay.
            updater.SetGlobal("workTime.customWorkTime", _settings.GetSnapshot().GetWorkTimeCustomWorkTime().Append(new(id)).ToList());
            await updater.CommitAsync();
        }

        return id;
    }

    private async Task ExecuteAsync(string sql)
    {
        await using var connection = Get<StorageConfigurationStartupService>().OpenConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }

    private async Task<long> CountAsync(string table, int userId)
    {
        await using var connection = Get<StorageConfigurationStartupService>().OpenConnection();
        await using var command = connection.CreateCommand();
        // The CustomWork child tables are counted by CustomWorkTimeSettingsId and all others by
        // UserId.
        command.CommandText = $"SELECT COUNT(*) FROM {table} WHERE {(table.StartsWith("CustomWork") && table != "CustomWorkTimeSettings" ? "CustomWorkTimeSettingsId" : "UserId")} = {userId}";
        return (long)(await command.ExecuteScalarAsync())!;
    }

    /// <summary>How many of the user's records each store still holds.</summary>
    private async Task<int[]> RecordsOfAsync(int id)
    {
        var documents = Get<DocumentDatabase>();
        // The user row is counted including users only marked deleted, so a soft delete alone
        // still leaves a 1.
        var counts = new List<int>
        {
            (await Get<ServerRoleDatabase>().GetAllAsync()).Count(r => r.UserIds.Contains(id)),
            (await Get<TeamDatabase>().GetAllAsync()).Count(t => t.Members.Any(m => m.UserId == id)),
            (await documents.GetAllAsync<Leave>("leaves")).Count(l => l.UserId == id),
            (await Get<AnnualLeaveDatabase>().GetAllAsync(CancellationToken.None)).Count(l => l.UserId == id),
            (await documents.GetAllAsync<Notification>("notifications")).Count(n => n.UserId == id),
            (await Get<AssignmentUpdaterFactory>().CreateAsync(CancellationToken.None)).Data.AssignmentCategoryMappings.Count(a => a.Key.UserId == id),
            _settings.GetSnapshot([SettingsScopes.User(id)], scopesOnly: true).Get<string>("reports.favourite") == null ? 0 : 1,
            _settings.GetSnapshot().GetWorkTimeCustomWorkTime().Count(c => c.GlobalUserId == id),
            (await Get<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserIds(id) with { IncludeMarkedAsDeleted = true }, CancellationToken.None)).Length,
        };
        foreach (var table in new[] { "CustomWorkTimeSettings", "CustomWorkDays", "CustomWorkTimeSettingsCustomWorkPeriod", "Timelines", "TimelineSegments", "OpenTimelines" })
            counts.Add((int)await CountAsync(table, id));
        return counts.ToArray();
    }

    [Fact]
    public async Task DeletedUserLeavesNoRecordsBehind()
    {
        var deleted = await SeedUserAsync("gone");
        var kept = await SeedUserAsync("kept");
        await Get<TeamDatabase>().SaveAsync(new Team(0, "Team", [new TeamMember(deleted), new TeamMember(kept)]), CancellationToken.None);
        // The user's screenshot folder under the data folder is named by id and must be removed
        // too.
        var screenshots = Directory.CreateDirectory(Path.Combine(_settings.GetSnapshot().DataDir(), "Screenshots", deleted.ToString()));

        await Get<UserService>().DeleteAsync(deleted, CancellationToken.None);

        Assert.All(await RecordsOfAsync(deleted), count => Assert.Equal(0, count));
        // The other user's records, team membership included, must each stay at exactly 1.
        Assert.All(await RecordsOfAsync(kept), count => Assert.Equal(1, count));
        Assert.False(Directory.Exists(screenshots.FullName));
    }

    [Fact]
    public async Task UsersMarkedDeletedAreCleanedUp()
    {
        var deleted = await SeedUserAsync("gone");
        var kept = await SeedUserAsync("kept");
        await Get<TeamDatabase>().SaveAsync(new Team(0, "Team", [new TeamMember(deleted), new TeamMember(kept)]), CancellationToken.None);
        var database = Get<IUserDatabase>();
        // The user is only marked deleted here, and the cleanup pass must remove the row and
        // everything else.
        await database.SaveAsync((await database.GetUsersAsync(CancellationToken.None, deleted)).Single().Delete(), CancellationToken.None);

        await Get<UserService>().RemoveAllDeletedUserReferencesAsync(CancellationToken.None);

        Assert.All(await RecordsOfAsync(deleted), count => Assert.Equal(0, count));
        Assert.All(await RecordsOfAsync(kept), count => Assert.Equal(1, count));
    }

    [Fact]
    public async Task RemovingFromAllTeamsDropsMembershipsLeavesAndRules()
    {
        var user = await SeedUserAsync("leaving");
        var other = await SeedUserAsync("other");
        await Get<TeamDatabase>().SaveAsync(new Team(0, "Team", [new TeamMember(user), new TeamMember(other)]), CancellationToken.None);
        // Mapping 1 holds only the leaving user's rule, and mapping 2 also holds another user's.
        // Afterwards only key 2 remains, so a mapping left with no rules is dropped and one with
        // another user's rule is kept.
        var rules = ImmutableDictionary<long, ImmutableArray<CategoryRule>>.Empty.Add(1, [new CategoryRule(user, "Work")]).Add(2, [new CategoryRule(user, "Work"), new CategoryRule(other, "Play")]);
        await Get<DocumentDatabase>().PutAsync("assignments", "shared", new { Assignment = new Assignment("shared", other), Mappings = new TimelineMappings(rules) });

        await Get<UserService>().RemoveUserFromAllTeamsAsync((await Get<IUserDatabase>().GetUsersAsync(CancellationToken.None, user)).Single());

        Assert.Equal([other], (await Get<TeamDatabase>().GetAllAsync()).Single().Members.Select(m => m.UserId));
        // The user's annual leaves are removed as well.
        Assert.Empty(await Get<AnnualLeaveDatabase>().GetAsync(Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves.Queries.AnnualLeaveDatabaseQuery.ByUserId(user), CancellationToken.None));
        var shared = (await Get<AssignmentUpdaterFactory>().CreateAsync(CancellationToken.None)).Data.AssignmentCategoryMappings.Single(a => a.Key.UniqueName == "shared").Value;
        Assert.Equal([2L], shared.UsersCategoryRuleMappings.Keys);
    }

    [Fact]
    public async Task DeletingTimelinesOnlyKeepsTheUser()
    {
        var user = await SeedUserAsync("timelines");
        var other = await SeedUserAsync("other");

        await Get<UserService>().DeleteTimelinesOnlyAsync(user, CancellationToken.None);

        // Only the other user's timeline remains and the user's segments and open timelines are
        // gone, while the user row stays.
        Assert.Equal([(other, "other-timeline")], (await Get<ITimelineService>().GetTimelinesAsync(CancellationToken.None)).Select(t => (t.OwnerId, t.TimelineKey)));
        Assert.Equal((0L, 0L), (await CountAsync("TimelineSegments", user), await CountAsync("OpenTimelines", user)));
        Assert.Single(await Get<IUserDatabase>().GetUsersAsync(CancellationToken.None, user));
    }
}
