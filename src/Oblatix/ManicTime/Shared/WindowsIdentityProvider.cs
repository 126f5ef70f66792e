namespace Oblatix.ManicTime.Shared;

public static class WindowsIdentityProvider
{
    /// <summary>The folder, under the data folder, of the data-protection keys.</summary>
    public const string DataProtectionDirName = "DataProtection";
}
