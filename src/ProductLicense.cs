/*
 * Component-model license carrying a key, a quantity and a licensee name, all set at construction
 * and read-only afterwards; Dispose is empty because the object holds no resources.
 */
using System.ComponentModel;

internal class ProductLicense : License
{
    private string licenseKey;
    private int quantity;
    private string licenseeName;

    public ProductLicense(string licenseKey, int quantity, string licenseeName)
    {
        this.licenseKey = licenseKey;
        this.quantity = quantity;
        this.licenseeName = licenseeName;
    }

    public override string LicenseKey => licenseKey;

    public string LicenseeName
    {
        get => licenseeName;
    }

    public int Quantity
    {
        get => quantity;
    }

    public override void Dispose()
    {
    }
}
