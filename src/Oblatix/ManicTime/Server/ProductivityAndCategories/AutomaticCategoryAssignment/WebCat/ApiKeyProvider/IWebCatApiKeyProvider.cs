namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>The key for the automatic category assignment service; null when there is none.</summary>
public interface IWebCatApiKeyProvider
{
    Task<string?> GetApiKeyAsync();
}
