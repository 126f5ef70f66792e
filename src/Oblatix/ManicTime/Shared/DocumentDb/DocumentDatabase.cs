using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public sealed class DocumentQuery
{
    /// <summary>Every document of the collection.</summary>
    public static readonly DocumentQuery All = new();
}

public record DocumentMetadata(string Id, DateTime UpdatedUtcTime);

/// <summary>JSON documents by collection and id, in the Documents table of the server's database.</summary>
public class DocumentDatabase(StorageConfigurationStartupService storage)
{
    public async Task PutAsync<T>(string collection, string id, T document, CancellationToken cancellationToken = default)
    {
        // This is an upsert on (Collection, Id). A second put replaces Json and time but keeps the
        // row, so the rowid order of GetAllAsync stays.
        await using var command = Command("INSERT INTO Documents (Collection, Id, Json, UpdatedUtcTime) VALUES ($collection, $id, $json, $updated) ON CONFLICT (Collection, Id) DO UPDATE SET Json = excluded.Json, UpdatedUtcTime = excluded.UpdatedUtcTime", collection, id);
        command.Parameters.AddWithValue("$json", JsonConvert.SerializeObject(document));
        // The "O" round-trip format lets GetMetadataAsync parse this back as a UTC DateTime.
        command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<T?> GetAsync<T>(string collection, string id, CancellationToken cancellationToken = default)
    {
        await using var command = Command("SELECT Json FROM Documents WHERE Collection = $collection AND Id = $id", collection, id);
        // A missing document gives default(T), which is null for reference types.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json ? JsonConvert.DeserializeObject<T>(json) : default;
    }

    public async Task<T[]> GetAllAsync<T>(string collection, CancellationToken cancellationToken = default)
    {
        var result = new List<T>();
        // Documents come in insertion (rowid) order.
        await foreach (var row in ReadAsync("SELECT Json FROM Documents WHERE Collection = $collection ORDER BY rowid", collection, cancellationToken).ConfigureAwait(false))
            result.Add(JsonConvert.DeserializeObject<T>(row.GetString(0))!);
        return result.ToArray();
    }

    public async Task DeleteAsync(string collection, string id, CancellationToken cancellationToken = default)
    {
        await using var command = Command("DELETE FROM Documents WHERE Collection = $collection AND Id = $id", collection, id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The next free whole-number id of a collection.</summary>
    public async Task<int> NextIdAsync(string collection, CancellationToken cancellationToken = default)
    {
        // Ids are cast to integers, and a collection with no documents gives 1. For example, ids
        // "3" and "7" give 8.
        await using var command = Command("SELECT COALESCE(MAX(CAST(Id AS INTEGER)), 0) + 1 FROM Documents WHERE Collection = $collection", collection);
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string collection, DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var row in ReadAsync("SELECT Id, UpdatedUtcTime FROM Documents WHERE Collection = $collection ORDER BY rowid", collection, cancellationToken).ConfigureAwait(false))
            yield return new DocumentMetadata(row.GetString(0), DateTime.Parse(row.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
    }

    /// <summary>
    /// The same reader is yielded for every row, so read its columns before moving on. The
    /// connection closes when enumeration ends and the command is disposed.
    /// </summary>
    private async IAsyncEnumerable<SqliteDataReader> ReadAsync(string sql, string collection, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using var command = Command(sql, collection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            yield return reader;
    }

    /// <summary>A command on a new connection, which disposing the command closes.</summary>
    private SqliteCommand Command(string sql, string collection, string? id = null)
    {
        var connection = storage.OpenConnection();
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$collection", collection);
        if (id != null)
            command.Parameters.AddWithValue("$id", id);
        // The connection has no other owner; disposing the command is what closes it.
        command.Disposed += (_, _) => connection.Dispose();
        return command;
    }
}
