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
