namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    public static bool EqualsIgnoringCase(this string? text, string? other) => string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
}
