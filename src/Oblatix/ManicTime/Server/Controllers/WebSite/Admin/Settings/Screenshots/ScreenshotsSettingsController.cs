/*
 * Reads and saves the global screenshot settings for the admin UI. The route needs an
 * authenticated user, and each action also asserts the EditScreenshotsSettings operation on the
 * caller's token. Reads take a fresh snapshot of the global settings and map it to
 * ScreenshotsSettingsViewModel. Writes open a global-scope updater, set values on it and commit
 * it. Under OpenIdConnect authentication a read exposes only the enabled flag, and a save changes
 * nothing.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots
{
    using System.Threading.Tasks;
    using Oblatix.ManicTime.Server.Security;

    [Route("ui-api/screenshotsSettings")]
    [Authorize]
    public class ScreenshotsSettingsController : Controller
    {
        private readonly IAuthorizationTokenAccessor      _authorizationTokenAccessor;
        private readonly IGlobalAppSettingsSnapshot       _appSettingsSnapshot;
        private readonly GlobalAppSettings                _globalAppSettings;

        public ScreenshotsSettingsController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            GlobalAppSettings globalAppSettings
        )
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _appSettingsSnapshot      = appSettingsSnapshot;
            _globalAppSettings        = globalAppSettings;
        }

        [HttpGet]
        [Route("")]
        public ScreenshotsSettingsViewModel GetScreenshotsSettings(
            CancellationToken cancellationToken
        )
        {
            var snapshot = _globalAppSettings.GetSnapshot();

            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

            var screenshotsSettings = snapshot.GetScreenshotsSettings();

            // Under OpenIdConnect, KeepDays and Dir stay null, so the client sees only whether
            // screenshots are on; any other authentication type gets all three values.
            return snapshot.AuthenticationType() != "OpenIdConnect"
                ? new ScreenshotsSettingsViewModel()
                {
                    Enabled   = screenshotsSettings.Enabled,
                    KeepDays  = screenshotsSettings.KeepDays,
                    Dir       = screenshotsSettings.Dir,
                }
                : new ScreenshotsSettingsViewModel() { Enabled = screenshotsSettings.Enabled };
        }

        [HttpPost]
        [Route("")]
        public async Task SaveScreenshotsSettings(
            bool screenshotsEnabled,
            string path,
            bool isPathDefault,
            int? daysLimitValue
        )
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotsSettings);

            // Under OpenIdConnect a save request returns without error and without touching the
            // stored settings.
            if (_appSettingsSnapshot.AuthenticationType() != "OpenIdConnect")
            {
                if (screenshotsEnabled)
                {
                    {
                        // Enabling replaces the whole screenshot settings record: a default path
                        // is stored as a null dir, logOnAs is set to null and backupSettings is
                        // forced to true. For example, isPathDefault=true with daysLimitValue=30
                        // stores dir null and keepDays 30, whatever path was sent.
                        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(
                            CancellationToken.None);
                        updater.SetScreenshotsSettings(
                            new ScreenshotsSettings(
                                enabled: true,
                                dir: isPathDefault
                                    ? null
                                    : path,
                                logOnAs: null,
                                keepDays: daysLimitValue,
                                backupSettings: true
                            )
                        );
                        // Nothing is persisted until CommitAsync runs; the using declaration
                        // disposes the updater when the block ends.
                        await updater.CommitAsync(CancellationToken.None);
                    }
                }
                else
                {
                    using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                    // Disabling passes only the enabled flag; no directory or retention value is
                    // sent to the updater.
                    updater.SetScreenshotsEnabled(screenshotsEnabled);
                    await updater.CommitAsync(CancellationToken.None);
                }
            }
        }
    }
}
