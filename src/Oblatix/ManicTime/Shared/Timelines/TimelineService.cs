using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.Servers;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A timeline of a user's device, by its key.</summary>
public record Timeline(string TimelineKey, int OwnerId, string SchemaName, string? DeviceDisplayName)
{
    /// <summary>
    /// Built anew from SchemaName on each access.
    /// </summary>
    public ChangeLogSchema Schema => new(new ChangeLogSchemaType(SchemaName));

    /// <summary>The device's display name, or the fallback where it has none.</summary>
    public string? GetDeviceDisplayName(string? fallback) => DeviceDisplayName ?? fallback;
}

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>Null for an unknown key.</summary>
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

    /// <summary>Deletes the timeline with its segments; the client, where given, is told.</summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, AdHocSignalRClient? client = null, CancellationToken cancellationToken = default);

    /// <summary>Tells the client that a user now shares the setup of another.</summary>
    Task OnUsersChangedAsync(AdHocSignalRClient client, int fromUserId, int toUserId, CancellationToken cancellationToken);
}

/// <summary>
/// Timelines in the Timelines table (UserId is the owner), their segments (tags of tag timelines)
/// in TimelineSegments, opened ones in OpenTimelines.
/// </summary>
public class TimelineService(StorageConfigurationStartupService storage) : ITimelineService
{
    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
    {
        await using var connection = storage.OpenConnection();
        await using var command = connection.CreateCommand();
        // Ordered by key using SQLite's default binary collation.
        command.CommandText = "SELECT TimelineKey, UserId, SchemaName, DeviceDisplayName FROM Timelines ORDER BY TimelineKey";
        return await ReadAsync(command, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default)
    {
        await using var connection = storage.OpenConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT TimelineKey, UserId, SchemaName, DeviceDisplayName FROM Timelines WHERE TimelineKey = $key";
        command.Parameters.AddWithValue("$key", timelineKey);
        // TimelineKey is the primary key, so at most one row comes back.
        return (await ReadAsync(command, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, AdHocSignalRClient? client = null, CancellationToken cancellationToken = default)
    {
        await using var connection = storage.OpenConnection();
        // All three deletes share one transaction: either everything for the key goes, or nothing
        // does.
        await using var transaction = connection.BeginTransaction();
        // Rows that refer to the timeline go before the Timelines row itself.
        foreach (var table in new[] { "OpenTimelines", "TimelineSegments", "Timelines" })
        {
            await using var command = connection.CreateCommand();
            // The table name comes only from the fixed list above; the key is a parameter.
            command.CommandText = $"DELETE FROM {table} WHERE TimelineKey = $key";
            command.Parameters.AddWithValue("$key", timelineKey);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // The log entry and notification follow the commit. A failure or cancellation before it
        // rolls back on dispose and tells no one.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        Logging.ApplicationLog.WriteInfo("Timeline {0} deleted ({1}).", timelineKey, reason);
        client?.Notify($"timeline {timelineKey} deleted");
    }

    /// <summary>
    /// Only notifies the client; nothing is stored.
    /// </summary>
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
