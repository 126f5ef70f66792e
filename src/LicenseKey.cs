/*
 * Holds a license as a kind plus trimmed name and code, and converts it to and from one text form.
 * Format writes a StringTable marker for the default kind, or joins name and code with a
 * StringTable separator. Parse returns null for blank or unsplittable text.
 */
using System;

internal record LicenseKey(LicenseKind Kind, string Name, string Code)
{
    public static readonly LicenseKey Empty = new(LicenseKind.Default, null, null);

    /// <summary>
    /// Trimming happens once at construction, and a null name stays null.
    /// </summary>
    public string Name { get; } = Name?.Trim();

    public string Code { get; } = Code?.Trim();

    public static LicenseKey Create(string name, string code)
    {
        return new LicenseKey(LicenseKind.Licensed, name, code);
    }

    public string Format()
    {
        if (Kind == LicenseKind.Default)
        {
            return StringTable.yyu(10251);
        }

        if (Kind == LicenseKind.Licensed
            && !string.IsNullOrEmpty(Name)
            && !string.IsNullOrEmpty(Code))
        {
            return Name + StringTable.yyu(10257) + Code;
        }

        // A licensed key missing its name or code formats as an empty string.
        return string.Empty;
    }

    public static LicenseKey Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (text == StringTable.yyu(10259))
        {
            return new LicenseKey(LicenseKind.Default, null, null);
        }

        // Parts after the second are ignored: "a<sep>b<sep>c" gives name "a" and code "b".
        var parts = text.Split(StringTable.yyu(10265), StringSplitOptions.None);
        if (parts.Length < 2)
        {
            return null;
        }

        return new LicenseKey(LicenseKind.Licensed, parts[0], parts[1]);
    }
}
