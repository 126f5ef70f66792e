using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.Servers;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A timeline of a user's device, by its key.</summary>
public record Timeline(string TimelineKey, int UserId, string SchemaName, string? DeviceDisplayName);

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken = default);

    /// <summary>Tells the client that a user now shares the setup of another.</summary>
    Task OnUsersChangedAsync(AdHocSignalRClient client, int fromUserId, int toUserId, CancellationToken cancellationToken);
}

/// <summary>Timelines in the Timelines table, their segments in TimelineSegments, opened ones in OpenTimelines.</summary>
public class TimelineService(StorageConfigurationStartupService storage) : ITimelineService
{
    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        await using var connection = storage.OpenConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT TimelineKey, UserId, SchemaName, DeviceDisplayName FROM Timelines ORDER BY TimelineKey";
        return await ReadAsync(command, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken = default)
    {
        await using var connection = storage.OpenConnection();
        await using var transaction = connection.BeginTransaction();
        foreach (var table in new[] { "OpenTimelines", "TimelineSegments", "Timelines" })
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"DELETE FROM {table} WHERE TimelineKey = $key";
            command.Parameters.AddWithValue("$key", timelineKey);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        Logging.ApplicationLog.WriteInfo("Timeline {0} deleted ({1}).", timelineKey, reason);
    }

    public Task OnUsersChangedAsync(AdHocSignalRClient client, int fromUserId, int toUserId, CancellationToken cancellationToken)
    {
        client.Notify($"user {toUserId} set up like user {fromUserId}");
        return Task.CompletedTask;
    }

    private static async Task<Timeline[]> ReadAsync(SqliteCommand command, CancellationToken cancellationToken)
    {
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<Timeline>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(new Timeline(reader.GetString(0), reader.GetInt32(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
        return result.ToArray();
    }
}
