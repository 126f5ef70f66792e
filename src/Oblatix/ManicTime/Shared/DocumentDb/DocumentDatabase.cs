using System.Globalization;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public sealed class DocumentQuery
{
    /// <summary>Every document of the collection.</summary>
    public static readonly DocumentQuery All = new();
}

public record DocumentMetadata(string Collection, string Id, DateTime UpdatedUtcTime);

/// <summary>JSON documents by collection and id, in the Documents table of the server's database.</summary>
public class DocumentDatabase(StorageConfigurationStartupService storage)
{
    public async Task PutAsync<T>(string collection, string id, T document, CancellationToken cancellationToken = default)
    {
        await using var connection = storage.OpenConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO Documents (Collection, Id, Json, UpdatedUtcTime) VALUES ($collection, $id, $json, $updated)";
        command.Parameters.AddWithValue("$collection", collection);
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$json", JsonConvert.SerializeObject(document));
        command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<T?> GetAsync<T>(string collection, string id, CancellationToken cancellationToken = default)
    {
        await using var connection = storage.OpenConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Json FROM Documents WHERE Collection = $collection AND Id = $id";
        command.Parameters.AddWithValue("$collection", collection);
        command.Parameters.AddWithValue("$id", id);
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is string json ? JsonConvert.DeserializeObject<T>(json) : default;
    }

    public async Task<T[]> GetAllAsync<T>(string collection, CancellationToken cancellationToken = default)
    {
        await using var connection = storage.OpenConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Json FROM Documents WHERE Collection = $collection ORDER BY rowid";
        command.Parameters.AddWithValue("$collection", collection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<T>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            result.Add(JsonConvert.DeserializeObject<T>(reader.GetString(0))!);
        return result.ToArray();
    }

    public async Task DeleteAsync(string collection, string id, CancellationToken cancellationToken = default)
    {
        await using var connection = storage.OpenConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM Documents WHERE Collection = $collection AND Id = $id";
        command.Parameters.AddWithValue("$collection", collection);
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The next free whole-number id of a collection.</summary>
    public async Task<int> NextIdAsync(string collection, CancellationToken cancellationToken = default)
    {
        await using var connection = storage.OpenConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(MAX(CAST(Id AS INTEGER)), 0) + 1 FROM Documents WHERE Collection = $collection";
        command.Parameters.AddWithValue("$collection", collection);
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string collection, DocumentQuery query, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using var connection = storage.OpenConnection();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Id, UpdatedUtcTime FROM Documents WHERE Collection = $collection ORDER BY rowid";
        command.Parameters.AddWithValue("$collection", collection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            yield return new DocumentMetadata(collection, reader.GetString(0), DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
    }
}
