/// <summary>Checks a licence name and key; null when the key is refused.</summary>
internal interface LicenseValidator
{
    UserLeaveSettings? GetLicenseStatus(string unlicensedComponentName, string? hash);
}
