namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public record ChangeLogSchemaType(string Name);

/// <summary>The schema of a timeline's change log.</summary>
public record ChangeLogSchema(ChangeLogSchemaType Type);

/// <summary>The known timeline schemas.</summary>
public static class ChangeLogSchemas
{
    public static ChangeLogSchema Application { get; } = new(new("Applications"));
    public static ChangeLogSchema Document { get; } = new(new("Documents"));
    public static ChangeLogSchema ComputerUsage { get; } = new(new("ComputerUsage"));
    public static ChangeLogSchema Tag { get; } = new(new("Tags"));

    /// <summary>The server's own tag timeline of a user.</summary>
    public static ChangeLogSchema ServerTag { get; } = new(new("ServerTags"));
}
