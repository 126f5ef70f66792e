namespace Oblatix.ManicTime.Server.Resources;

/// <summary>A folder of groups, as the legacy timeline API gave it.</summary>
public class FolderResource
{
    public string? DisplayName { get; set; }
    public string? Color { get; set; }
    public string? DisplayKey { get; set; }
}

/// <summary>A group of activities, as the legacy timeline API gave it.</summary>
public class GroupResource
{
    public string? DisplayName { get; set; }
    public string? TextData { get; set; }
    public string? Color { get; set; }
    public bool? SkipColor { get; set; }
    public string? Icon16 { get; set; }
    public string? Icon32 { get; set; }
    public string? FolderId { get; set; }
    public string? DisplayKey { get; set; }
}

/// <summary>A list of groups, as the legacy timeline API gave it.</summary>
public class GroupListResource
{
    public string? Color { get; set; }
    public string[] GroupIds { get; set; } = [];
}

/// <summary>An activity, as the legacy timeline API gave it.</summary>
public class ActivityResource
{
    public string? DisplayName { get; set; }
    public string? TextData { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public string? GroupId { get; set; }
    public string? GroupListId { get; set; }
    public bool? IsActive { get; set; }
}
