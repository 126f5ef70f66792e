/// <summary>
///     Messages used when reading, writing and deleting license files
/// </summary>
internal static class LicenseMessages
{
    /// <summary>
    /// Formatted with the exception message, then the file location, when reading a license file
    /// throws.
    /// </summary>
    public static string ReadFailureFormat;
    /// <summary>
    /// A format string; argument 0 becomes the current license name, or DefaultLogSource when none
    /// is set.
    /// </summary>
    public static string ReadFailureCategory;

    public static string DeleteFailureCategory;
    public static string DeleteFailureFormat;

    public static string DefaultLogSource;
    /// <summary>
    /// Takes the same arguments as the read format.
    /// </summary>
    public static string WriteFailureFormat;
    public static string WriteFailureCategory;

    static LicenseMessages()
    {
        ReadFailureFormat = string.Empty;
        ReadFailureCategory = string.Empty;
        DeleteFailureCategory = string.Empty;
        DeleteFailureFormat = string.Empty;
        DefaultLogSource = string.Empty;
        WriteFailureFormat = string.Empty;
        WriteFailureCategory = string.Empty;
    }
}
