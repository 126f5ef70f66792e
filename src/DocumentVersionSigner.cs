using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Derives a key from the earliest UpdatedUtcTime among stored authentication tokens. The result is
/// computed once per instance and then cached, including a null result.
/// </summary>
class DocumentVersionSigner
{
    private readonly DocumentDatabase _documentDatabase;
    private string? _apiKey;
    private bool _areApiKeysLoaded;
    private string _cookieKey;

    public DocumentVersionSigner(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
        ProcessCookieKey();
    }

    private void ProcessCookieKey()
    {
        _cookieKey = "System.ManicTime.Independent.System.CookieNames.MachineKey";
    }

    public async Task<string?> GetVersionTokenAsync()
    {
        if (!_areApiKeysLoaded)
        {
            var documents = await _documentDatabase.GetMetadataAsync("authenticationTokens", DocumentQuery.All, CancellationToken.None).ToArrayAsync(CancellationToken.None).ConfigureAwait(false);
            // MinBy picks the oldest update time, so the key stays stable while newer tokens are
            // added.
            var oldestDocument = documents.MinBy(a => a.UpdatedUtcTime);
            var oldestUpdateDate = oldestDocument?.UpdatedUtcTime;
            if (oldestUpdateDate.HasValue)
            {
                // Only the calendar day counts. For example, every time on the same UTC day gives
                // the same DayNumber and therefore the same key.
                var dayNumberBytes = BitConverter.GetBytes(DateOnly.FromDateTime(oldestUpdateDate.Value).DayNumber);
                _apiKey = Sign(dayNumberBytes);
            }
            else
            {
                _apiKey = null;
            }

            // Set even when no tokens exist, so an empty store keeps returning null until the
            // instance is recreated.
            _areApiKeysLoaded = true;
        }

        return _apiKey;
    }

    private string Sign(byte[] data)
    {
        using var hmacsha256 = new HMACSHA256(Encoding.UTF8.GetBytes(_cookieKey));

        var signature = hmacsha256.ComputeHash(data);

        // Format is the Base64 of the 4 day-number bytes, a hyphen, then the Base64 of the 32-byte
        // HMAC. For example, "xxxxxx==-" followed by 44 characters.
        return Convert.ToBase64String(data) + "-" + Convert.ToBase64String(signature);
    }
}
