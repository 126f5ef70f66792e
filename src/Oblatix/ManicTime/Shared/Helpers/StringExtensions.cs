namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>The text with its first letter in lower case.</summary>
    public static string ToCamelCase(this string text) => text.Length == 0 ? text : char.ToLowerInvariant(text[0]) + text[1..];

    /// <summary>The text with its first letter in upper case.</summary>
    public static string ToPascalCase(this string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>The object as JSON text.</summary>
    public static string ToJson(this object value) => Newtonsoft.Json.JsonConvert.SerializeObject(value);

    public static bool EqualsIgnoringCase(this string? text, string? other) => string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
}
