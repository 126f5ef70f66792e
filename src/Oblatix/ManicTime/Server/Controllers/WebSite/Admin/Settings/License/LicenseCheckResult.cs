/*
 * Immutable outcome of a license key check, with preset results for unauthorized, invalid, expired
 * and SHA1-unsupported cases; on success ErrorMessage is null and the date and quantity carry the
 * checked values.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
{
    public string? ErrorMessage { get; } = errorMessage;
    public DateTime? FreeUpgradeExpirationDate { get; } = freeUpgradeExpirationDate;
    public int? Quantity { get; } = quantity;

    public static LicenseCheckResult Null = new(null, null, null);
    public static LicenseCheckResult InvalidLicenseKey = new("Invalid", null, null);
    public static LicenseCheckResult Expired = new("Expired", null, null);
    public static LicenseCheckResult SHA1NotSupported = new("SHA1NotSupported", null, null);
}
