using System.Text.Json;

namespace Oblatix.ManicTime.Shared.Ui;

public enum UiRequestAccess
{
    /// <summary>No sign-in asked for.</summary>
    Unspecified,

    /// <summary>The request is authenticated before it runs.</summary>
    Authenticated,
}

/// <summary>Marks a UI request type, which the UI sends by the type's name.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute : Attribute
{
    public UiRequestAccess Access { get; set; }
}

/// <summary>The JSON form of UI requests and their answers: camel case, enums as text.</summary>
public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions DefaultNotIndented = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

    public static readonly JsonSerializerOptions Default = new(DefaultNotIndented) { WriteIndented = true };
}
