using System.Dynamic;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;
using Xunit;

namespace Server.Tests;

public class TeamsAndTimelinesTests
{
    private readonly GlobalAppSettings _settings = TestSettings.Create();
    private readonly IServiceProvider _services;

    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own settings file and container.
    /// </summary>
    public TeamsAndTimelinesTests() => _services = TestContainer.Create(_settings);

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private async Task<int> UserAsync(string name, int? primaryTeamId = null) =>
        (await Get<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", name, name, name.ToUpperInvariant(), null).SetPrimaryTeamId(primaryTeamId), CancellationToken.None)).UserId;

    private async Task<int?> PrimaryTeamOfAsync(int userId) => (await Get<IUserDatabase>().GetUsersAsync(CancellationToken.None, userId)).Single().PrimaryTeamId;

    private async Task TimelineAsync(string key, int owner, ChangeLogSchema schema, params string[] tags)
    {
        await using var connection = Get<StorageConfigurationStartupService>().OpenConnection();
        await using var command = connection.CreateCommand();
        // Timelines rows are inserted by position as key, owner, schema type name and device. The
        // device "Laptop" appears in the error message test.
        command.CommandText = $"INSERT INTO Timelines VALUES ('{key}', {owner}, '{schema.Type.Name}', 'Laptop');" + string.Concat(tags.Select(t => $"INSERT INTO TimelineSegments (TimelineKey, UserId, Data) VALUES ('{key}', {owner}, '{t}');"));
        await command.ExecuteNonQueryAsync();
    }

    private async Task<string[]> TagsOfAsync(string key)
    {
        await using var connection = Get<StorageConfigurationStartupService>().OpenConnection();
        await using var command = connection.CreateCommand();
        // Sorting by Data lets callers compare tag sets regardless of insert order.
        command.CommandText = $"SELECT Data FROM TimelineSegments WHERE TimelineKey = '{key}' ORDER BY Data";
        await using var reader = await command.ExecuteReaderAsync();
        var tags = new List<string>();
        while (await reader.ReadAsync())
            tags.Add(reader.GetString(0));
        return tags.ToArray();
    }

    /// <summary>
    /// Polls every 100 ms and checks once more at the end, so a condition met at the deadline still
    /// counts. Only the delays add to the waited time, so 5 s allows 50 polls plus the last check.
    /// </summary>
    private static async Task<bool> EventuallyAsync(Func<Task<bool>> condition, TimeSpan timeout)
    {
        for (var waited = TimeSpan.Zero; waited < timeout; waited += TimeSpan.FromMilliseconds(100))
        {
            if (await condition())
                return true;
            await Task.Delay(100);
        }

        return await condition();
    }

    [Fact]
    public async Task StartingSchedulesThePrimaryTeamUpdate()
    {
        // The team is saved empty and then with its member, all before the services start, so only
        // the start itself can set ann's primary team.
        var team = await Get<TeamDatabase>().SaveAsync(new Team(0, "Team", []), CancellationToken.None);
        await Get<TeamDatabase>().SaveAsync(team with { Members = [new TeamMember(await UserAsync("ann"))] }, CancellationToken.None);
        var controller = Get<StartupServiceController>();
        await controller.StartAllServicesAsync(CancellationToken.None);

        // Id 1 is ann's, as the only user in this fresh database.
        Assert.True(await EventuallyAsync(async () => await PrimaryTeamOfAsync(1) == team.Id, TimeSpan.FromSeconds(12)));
        await controller.StopAllServicesAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
    }

    [Fact]
    public async Task SavingATeamReschedulesTheUpdateUntilStopped()
    {
        var teams = Get<TeamDatabase>();
        var controller = Get<StartupServiceController>();
        await controller.StartAllServicesAsync(CancellationToken.None);
        // Ann's current primary team has her only as an environment member, and bob points at team
        // 99, which does not exist. Both must move to Allowed, so neither counts as a valid
        // primary team.
        var environmentOnly = await teams.SaveAsync(new Team(0, "Environment", []), CancellationToken.None);
        var ann = await UserAsync("ann", primaryTeamId: environmentOnly.Id);
        var bob = await UserAsync("bob", primaryTeamId: 99);
        await teams.SaveAsync(environmentOnly with { Members = [new TeamMember(ann, EnvironmentId: "env")] }, CancellationToken.None);
        var allowed = await teams.SaveAsync(new Team(0, "Allowed", [new TeamMember(ann), new TeamMember(bob)]), CancellationToken.None);

        Assert.True(await EventuallyAsync(async () => await PrimaryTeamOfAsync(ann) == allowed.Id && await PrimaryTeamOfAsync(bob) == allowed.Id, TimeSpan.FromSeconds(5)));

        // Bob is dropped, but the services stop straight after. The 1.5 s wait gives a rescheduled
        // update time to run, and bob must still show Allowed.
        await teams.SaveAsync(allowed with { Members = [new TeamMember(ann)] }, CancellationToken.None);
        await controller.StopAllServicesAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        await Task.Delay(1500);
        Assert.Equal(allowed.Id, await PrimaryTeamOfAsync(bob));
    }

    [Fact]
    public async Task TheFirstTeamMadeStaysFirstWhenSavedAgain()
    {
        // Hal joins X and then Y. Saving X again under a new name must not make it newer, so X
        // stays his primary team.
        var hal = await UserAsync("hal");
        var x = await Get<TeamDatabase>().SaveAsync(new Team(0, "X", [new TeamMember(hal)]), CancellationToken.None);
        await Get<TeamDatabase>().SaveAsync(new Team(0, "Y", [new TeamMember(hal)]), CancellationToken.None);
        await Get<TeamDatabase>().SaveAsync(x with { Name = "X2" }, CancellationToken.None);

        await Get<PrimaryTeamUpdater>().UpdateAsync(CancellationToken.None);
        Assert.Equal(x.Id, await PrimaryTeamOfAsync(hal));
    }

    [Fact]
    public void GroupingByPrimaryTeamDropsItemsWithoutUserTeamOrKnownTeam()
    {
        var team = new Team(1, "Team", []);
        // Of the four entries only "a" survives. The null, the user without a primary team and the
        // one whose team 2 is not in the dictionary are dropped.
        var users = new ServerUser?[] { ServerUser.CreateNew("t", "a", "a", "A", null).SetPrimaryTeamId(1), null, ServerUser.CreateNew("t", "b", "b", "B", null), ServerUser.CreateNew("t", "c", "c", "C", null).SetPrimaryTeamId(2) };

        var groups = users.GroupByPrimaryTeam(u => u, new Dictionary<int, Team> { [1] = team }).ToArray();

        Assert.Equal(team, Assert.Single(groups).Key);
        Assert.Equal("a", Assert.Single(groups[0])!.Username);
    }

    [Fact]
    public async Task TimelineIsMergedIntoItsOwnersServerTagTimeline()
    {
        using var server = new TestServer(_settings);
        var admin = await server.ClientForAsync("admin", "pw");
        await TimelineAsync("tags", 1, ChangeLogSchemas.Tag, "a", "b");
        await TimelineAsync("server", 1, ChangeLogSchemas.ServerTag, "b", "c");
        await TimelineAsync("apps", 1, ChangeLogSchemas.Application, "x");
        await TimelineAsync("orphan", 2, ChangeLogSchemas.Tag, "z");
        Task<HttpResponseMessage> MergeAsync(string key) => admin.PostAsync("/ui-api/myTimelines/merge?timelineKey=" + key, null);

        // Merging unions the tags without duplicates, so {a,b} with {b,c} gives a,b,c, and it
        // removes the source timeline.
        Assert.True((await MergeAsync("tags")).IsSuccessStatusCode);
        Assert.Equal(["a", "b", "c"], await TagsOfAsync("server"));
        Assert.Null(await Get<ITimelineService>().GetTimelineAsync("tags"));

        // In the error cases, an unknown key gives 404 and an owner without a server tag timeline
        // gives 400 with a message. Merging the target into itself is refused, and a non-tag
        // schema gives 500 and leaves the timeline in place.
        Assert.Equal(HttpStatusCode.NotFound, (await MergeAsync("unknown")).StatusCode);
        var orphan = await MergeAsync("orphan");
        Assert.Equal((HttpStatusCode.BadRequest, "Server tag timeline for user 2 not found!"), (orphan.StatusCode, await orphan.Content.ReadAsStringAsync()));
        Assert.Equal("Cannot merge same timeline!", await (await MergeAsync("server")).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, (await MergeAsync("apps")).StatusCode);
        Assert.NotNull(await Get<ITimelineService>().GetTimelineAsync("apps"));
    }

    [Fact]
    public async Task TimelineErrorMessageNamesTimelineOwnerDeviceAndSchema()
    {
        await TimelineAsync("tags", await UserAsync("ann"), ChangeLogSchemas.Tag);
        var errors = Get<ErrorHelper>();

        // A known timeline adds the owner's upper-case name, the device and the schema's display
        // name. An unknown key gives only the key.
        Assert.StartsWith("Error on timeline tags, ANN, Laptop, Tags. System.Exception: boom", await errors.CreateTimelineErrorMessageAsync(new Exception("boom"), "tags", CancellationToken.None));
        Assert.StartsWith("Error on timeline unknown. System.Exception", await errors.CreateTimelineErrorMessageAsync(new Exception("boom"), "unknown", CancellationToken.None));
    }

    [Fact]
    public void LegacyResourcesBecomeEntityValues()
    {
        // Maps legacy ids to the numbers the factory writes into the values, so "g" becomes 2.
        var changes = new Dictionary<string, Change> { ["f"] = new(1), ["g"] = new(2), ["l"] = new(3) };
        Assert.Equal(new Dictionary<string, object> { ["name"] = "Folder", ["key"] = "F" }, LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Folder", DisplayKey = "F" }).Values);

        // The name in TextData wins over DisplayName, and without TextData the DisplayName is
        // used.
        var group = LegacyEntityValueFactory.CreateGroup(new GroupResource { DisplayName = "Shown", TextData = "<TagGroupTextData><Name>Named</Name></TagGroupTextData>", FolderId = "f", Color = "red" }, changes).Values;
        Assert.Equal(("Named", "red", 1), (group["name"], group["color"], group["folderId"]));
        Assert.Equal("Shown", LegacyEntityValueFactory.CreateGroup(new GroupResource { DisplayName = "Shown" }, changes).Values["name"]);

        // Duplicate ids are kept, not collapsed.
        Assert.Equal(new[] { 2, 2 }, LegacyEntityValueFactory.CreateGroupList(new GroupListResource { GroupIds = ["g", "g"] }, changes).Values["groupIds"]);

        var start = new DateTimeOffset(2026, 1, 1, 9, 0, 0, TimeSpan.Zero);
        var activity = LegacyEntityValueFactory.CreateActivity(new ActivityResource { DisplayName = "Work", StartTime = start, EndTime = start.AddHours(1), GroupId = "g", GroupListId = "l" }, true, changes, changes);
        Assert.Equal(("Work", 2, 3), (activity.Values["name"], activity.Values["groupId"], activity.Values["groupListId"]));
        Assert.Equal(new[] { start, start.AddHours(1) }, activity.Values["timeInterval"]);
        // An end before the start, or no end at all, yields no activity.
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = start, EndTime = start.AddHours(-1) }, true, changes, changes));
        Assert.Null(LegacyEntityValueFactory.CreateActivity(new ActivityResource { StartTime = start }, true, changes, changes));
    }

    [Fact]
    public void TextDataRoundTrips()
    {
        IDictionary<string, object?> other = new ExpandoObject();
        other["customField"] = "value";
        var text = LegacyEntityTextDataHelper.GetTextDataFromActivity(ChangeLogSchemas.Tag.Type.Name, "Activity", 42, "notes", (ExpandoObject)other);

        // Extra fields come first with capitalised names, followed by RelatedActivityId and Notes.
        Assert.Equal("<TagActivityTextData><CustomField>value</CustomField><RelatedActivityId>42</RelatedActivityId><Notes>notes</Notes></TagActivityTextData>", text);
        Assert.Equal(new Dictionary<string, object> { ["customField"] = "value", ["relatedActivityId"] = 42, ["notes"] = "notes" },
            LegacyEntityTextDataHelper.GetValuesFromTextData('\ufeff' + text).ToDictionary());
        // An unknown schema, or no extra values, yields no text data.
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup("Unknown", "Group", (ExpandoObject)other));
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromGroup(ChangeLogSchemas.Tag.Type.Name, "Group", new ExpandoObject()));
    }
}
