using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Builds the key from licence data. There is no key when no licence resolves or the licence is
/// disabled.
/// </summary>
class HashedApiKeyProvider : IWebCatApiKeyProvider
{
    private readonly LicenseResolver _licenseResolver;
    private readonly DocumentVersionSigner _documentVersionSigner;
    private readonly HashAlgorithm _hashAlgorithm = MD5.Create();

    public HashedApiKeyProvider(IServiceProvider serviceProvider)
    {
        _licenseResolver = serviceProvider.GetRequiredService<LicenseResolver>();
        _documentVersionSigner = serviceProvider.GetRequiredService<DocumentVersionSigner>();
    }

    public async Task<string?> GetApiKeyAsync()
    {
        var configuration = _licenseResolver.Resolve();
        if (configuration == null || configuration.Options.HalfDayAllowed)
        {
            return null;
        }

        // A scope whose Kind is the default value has no usable key. In that case the
        // installation-derived token is used instead.
        if (configuration.Scope.Kind == default)
        {
            return await _documentVersionSigner.GetVersionTokenAsync();
        }

        // The result is the Base64 of the MD5 hash of the scope key's UTF-8 bytes. It is always 24
        // characters, because 16 bytes become 24 Base64 characters.
        return Convert.ToBase64String(_hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(configuration.Scope.Code)));
    }
}
