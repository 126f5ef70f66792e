/*
 * Serves the admin license settings under ui-api/license: Get reports the stored license, Check
 * validates a name and key without saving them, and Post stores a new key or switches to trial.
 * Each action first checks the EditSettings permission on the current token. The two reads return
 * null or the all-null result when that check fails, while Post goes through AssertAuthorized
 * instead. The validator, resolver and settings updater are pulled from the service provider at
 * construction.
 */
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly LicenseValidator _licenseDataProvider;
    private readonly LicenseResolver _licenseReader;
    private readonly ClientLicenseSettingsUpdater _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public LicenseController(
        IServiceProvider serviceProvider,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<LicenseValidator>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
        _licenseWriter = serviceProvider.GetRequiredService<ClientLicenseSettingsUpdater>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {

        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return null;

        var info = _licenseReader.Resolve();
        if (info == null)
            return null;

        // A Default-kind scope is reported as a trial, with the day limit as quantity; name, key,
        // hash and date stay null.
        if (info.Scope.Kind == LicenseKind.Default)
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = info.Options.DayLimit
            };

        // StartDate is a date-only value, turned into midnight of that day; the Comment option is
        // sent back as the key hash.
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = info.Scope.Name,
            LicenseKey = info.Scope.Code,
            FreeUpgradeExpirationDate = info.Options.StartDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = info.Options.DayLimit,
            LicenseKeyHash = info.Options.Comment
        };
    }

    [Authorize]
    [HttpGet("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return LicenseCheckResult.Null;

        try
        {
            // Both inputs are trimmed before validation, so whitespace around a pasted name or key
            // is not passed on; null inputs stay null.
            var checkResult = _licenseDataProvider.GetLicenseStatus(licenseName?.Trim(), licenseKey?.Trim());
            if (checkResult == null)
            {
                return LicenseCheckResult.InvalidLicenseKey;
            }
            // A status with HalfDayAllowed set is reported as Expired, without its date or
            // quantity.
            if (checkResult.HalfDayAllowed)
            {
                return LicenseCheckResult.Expired;
            }

            return new LicenseCheckResult(null, checkResult.StartDate?.ToDateTime(TimeOnly.MinValue), checkResult.DayLimit);
        }
        catch (Infralution.SHA1EncryptionNotSupportedException)
        {
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post(
        [FromBody] LicensePostViewModel viewModel,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        LicenseKey result;

        // Any type other than license or trial returns without writing, so a malformed request
        // leaves the stored license unchanged.
        switch (viewModel.LicenseType)
        {
            case "license":
                result = LicenseKey.Create(viewModel.LicenseName, viewModel.LicenseKey);
                break;
            case "trial":
                result = LicenseKey.Empty;
                break;
            default:
                return;
        }

        await _licenseWriter.UpdateLicenseAsync(result, cancellationToken);
    }
}
