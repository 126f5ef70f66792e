/// <summary>A trial (the default, empty key) or a licence with a name and a code.</summary>
internal enum LicenseKind
{
    Default,
    Licensed,
}
