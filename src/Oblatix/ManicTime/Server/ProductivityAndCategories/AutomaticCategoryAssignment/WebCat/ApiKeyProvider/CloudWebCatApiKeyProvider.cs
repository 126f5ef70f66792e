using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// Supplies the categorisation key from the "automaticCategoryAssignment.apiKey" setting. It
/// rereads the setting only after a settings change has been signalled.
/// </summary>
public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;
    private readonly object _syncRoot = new();

    private string? _apiKey;
    /// <summary>
    /// Starts true, so the first call reads the setting.
    /// </summary>
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        // This subscription is released in Dispose. Until then, every settings change marks the
        // cached key as stale.
        _appSettingsSubscription = appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string?> GetApiKeyAsync()
    {
        lock (_syncRoot)
        {
            // Both the read and the reset of the flag happen under the lock. This means a change
            // signalled during a reread still forces one more reread later.
            if (_refreshApiKey)
            {
                var previousApiKey = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");

                // Logs only when the value differs, so repeated rereads of an unchanged key stay
                // quiet.
                if (_apiKey != previousApiKey)
                {
                    _logger.LogInformation(string.IsNullOrEmpty(_apiKey) ? "WebCat API key is not set" : "WebCat API key has been set");
                }

                _refreshApiKey = false;
            }

            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
    {
        lock (_syncRoot)
        {
            _refreshApiKey = true;
        }
    }
}
