namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>The values of a timeline entity, by camel-case name.</summary>
public class EntityValues(IReadOnlyDictionary<string, object> values)
{
    public IReadOnlyDictionary<string, object> Values { get; } = values;

    /// <summary>The values without the null ones.</summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values) =>
        new(values.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value));
}

/// <summary>A change of a timeline's change log, about the entity with that id.</summary>
public record Change(int EntityId);

/// <summary>The time an activity takes; valid when both ends are set and it doesn't end before it starts.</summary>
public record ActivityTimeInterval(DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset? startTime, DateTimeOffset? endTime) =>
        startTime is { } start && endTime is { } end && start <= end ? new(start, end) : null;

    /// <summary>The "timeInterval" value: the start and end times.</summary>
    public KeyValuePair<string, object> CreateFieldValue() => new("timeInterval", new[] { StartTime, EndTime });
}
