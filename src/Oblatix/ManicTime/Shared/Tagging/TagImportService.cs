using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    /// <summary>The target keeps its tags and gets the ones it lacks.</summary>
    Merge,
}

/// <summary>Copies the tags (the segments) of a tag timeline into another.</summary>
public class TagImportService(StorageConfigurationStartupService storage)
{
    public async Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode mode, CancellationToken cancellationToken)
    {
        // Only Tag and ServerTag timelines may be a source.
        if (source.SchemaName != ChangeLogSchemas.Tag.Type.Name && source.SchemaName != ChangeLogSchemas.ServerTag.Type.Name)
            throw new InvalidOperationException($"Timeline {source.TimelineKey} holds no tags.");

        await using var connection = storage.OpenConnection();
        await using var command = connection.CreateCommand();
        // Copies each source segment whose Data the target lacks, giving it the target's key and
        // owner. IS makes null Data match null Data.
        command.CommandText = """
            INSERT INTO TimelineSegments (TimelineKey, UserId, Data)
            SELECT $target, $owner, s.Data FROM TimelineSegments s
            WHERE s.TimelineKey = $source AND NOT EXISTS (SELECT 1 FROM TimelineSegments t WHERE t.TimelineKey = $target AND t.Data IS s.Data)
            """;
        command.Parameters.AddWithValue("$target", target.TimelineKey);
        command.Parameters.AddWithValue("$owner", target.OwnerId);
        command.Parameters.AddWithValue("$source", source.TimelineKey);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
