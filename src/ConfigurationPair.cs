/// <summary>
/// Holds a license key with leave settings; Default pairs the empty key with a fixed settings
/// value.
/// </summary>
internal record ConfigurationPair(LicenseKey Scope, UserLeaveSettings Options)
{
    public static readonly ConfigurationPair Default = new(
        LicenseKey.Empty,
        new UserLeaveSettings(false, null, ConstantPool.yza(6), null)
    );
}
