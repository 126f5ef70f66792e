using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Xunit;

namespace Server.Tests;

public class LicensingTests
{
    [Fact]
    public async Task TrialIsResolvedOnceSavedAlsoAfterReload()
    {
        var settings = TestSettings.Create();
        var services = TestContainer.Create(settings);
        // Fresh settings have no license at all.
        Assert.Null(services.GetRequiredService<LicenseResolver>().Resolve());

        // The empty key selects the trial.
        await services.GetRequiredService<ClientLicenseSettingsUpdater>().UpdateLicenseAsync(LicenseKey.Empty);

        Assert.Same(ConfigurationPair.Default, services.GetRequiredService<LicenseResolver>().Resolve());
        // A new container on the same file shows that the trial was written out, not only held in
        // memory.
        var reloaded = TestContainer.Create(new(settings.FilePath));
        Assert.Same(ConfigurationPair.Default, reloaded.GetRequiredService<LicenseResolver>().Resolve());
    }

    [Fact]
    public async Task LicenceKeyIsRefusedAndNothingIsStored()
    {
        var settings = TestSettings.Create();
        var services = TestContainer.Create(settings);
        var updater = services.GetRequiredService<ClientLicenseSettingsUpdater>();
        await updater.UpdateLicenseAsync(LicenseKey.Empty);

        // A key with a licensee is refused, and the resolver still gives the trial, so the failed
        // update stored nothing.
        await Assert.ThrowsAnyAsync<Exception>(() => updater.UpdateLicenseAsync(LicenseKey.Create("Licensee", "ABCD-EFGH")));
        Assert.Same(ConfigurationPair.Default, services.GetRequiredService<LicenseResolver>().Resolve());

        var provider = services.GetRequiredService<FileLicenseProvider>();
        var fileName = Guid.NewGuid() + ".lic";
        // Loading a file that does not exist gives null and does not create the file.
        Assert.Null(provider.LoadLicenseFromPath(fileName, "ABCD-EFGH"));
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, fileName)));
    }

    [Fact]
    public void LicenseKeyFormatsAndParses()
    {
        // Spaces around the name are trimmed, and the trimmed key survives a round trip.
        var licensed = LicenseKey.Create(" Licensee ", "ABCD-EFGH");
        Assert.Equal(licensed, LicenseKey.Parse(licensed.Format()));
        Assert.Equal("Licensee", LicenseKey.Parse(licensed.Format())!.Name);
        Assert.Equal(LicenseKey.Empty, LicenseKey.Parse(LicenseKey.Empty.Format()));
        // Blank text and text without the separator both parse to null.
        Assert.Null(LicenseKey.Parse(" "));
        Assert.Null(LicenseKey.Parse("no separator"));
    }

    [Fact]
    public async Task HashedApiKeyComesFromTheTrialAndTheOldestTokenDay()
    {
        var settings = TestSettings.Create();
        // With no trial there is no API key.
        Assert.Null(await TestContainer.Create(settings).GetRequiredService<IWebCatApiKeyProvider>().GetApiKeyAsync());

        var services = TestContainer.Create(settings);
        await services.GetRequiredService<ClientLicenseSettingsUpdater>().UpdateLicenseAsync(LicenseKey.Empty);
        // The trial alone, with no authentication tokens, still gives no key.
        Assert.Null(await services.GetRequiredService<IWebCatApiKeyProvider>().GetApiKeyAsync());

        var documents = services.GetRequiredService<DocumentDatabase>();
        await documents.PutAsync("authenticationTokens", "1", new { });
        var first = await TestContainer.Create(settings).GetRequiredService<IWebCatApiKeyProvider>().GetApiKeyAsync();
        // The part after the dash is 44 base64 characters, which is 32 bytes with one padding
        // character.
        Assert.Matches("^[A-Za-z0-9+/=]+-[A-Za-z0-9+/=]{44}$", first);

        await documents.PutAsync("authenticationTokens", "2", new { });
        // A newer token does not change the key, because the oldest token day decides it.
        Assert.Equal(first, await TestContainer.Create(settings).GetRequiredService<IWebCatApiKeyProvider>().GetApiKeyAsync());
    }

    [Fact]
    public async Task CloudApiKeyFollowsTheSetting()
    {
        // With multitenancy on, the key is taken straight from the setting.
        var settings = TestSettings.Create(new { multitenancy = new { enabled = true }, automaticCategoryAssignment = new { apiKey = "first" } });
        var provider = TestContainer.Create(settings).GetRequiredService<IWebCatApiKeyProvider>();
        Assert.Equal("first", await provider.GetApiKeyAsync());

        using (var updater = await settings.GetUpdaterAsync())
        {
            updater.Set("automaticCategoryAssignment.apiKey", "second");
            await updater.CommitAsync();
        }

        // The same provider picks up the change, so the key is not cached.
        Assert.Equal("second", await provider.GetApiKeyAsync());

        using (var updater = await settings.GetUpdaterAsync())
        {
            updater.Delete("automaticCategoryAssignment.apiKey", DeleteOptions.None);
            await updater.CommitAsync();
        }

        Assert.Null(await provider.GetApiKeyAsync());
        // A missing key is logged as the last line of server.log.
        Assert.EndsWith("WebCat API key is not set", File.ReadAllLines(settings.GetSnapshot().LogsDir() + "/server.log")[^1]);
    }

    [Fact]
    public void StoredLicenceFileIsReadRefusedAndDeleted()
    {
        var provider = TestContainer.Create(TestSettings.Create()).GetRequiredService<FileLicenseProvider>();
        var fileName = Guid.NewGuid() + ".lic";
        var path = Path.Combine(AppContext.BaseDirectory, fileName);

        provider.SaveLicenseToPath(fileName, new ProductLicense("ABCD-EFGH", 1, "Licensee"));
        Assert.Equal("ABCD-EFGH", File.ReadAllLines(path)[0]);
        // A saved license file can be read as text, yet GetLicense refuses it.
        Assert.Null(provider.GetLicense(fileName));

        provider.DeleteLicenseFromPath(fileName);
        Assert.False(File.Exists(path));
    }
}
