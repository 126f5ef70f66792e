using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>A list of tag combinations that a user keeps.</summary>
public record TagCombinationList(string Id, int UserId, string[][] TagCombinations);

/// <summary>Tag-combination lists as documents of the "tagCombinationLists" collection.</summary>
public class TagCombinationListDatabase(DocumentDatabase documentDatabase)
{
    private const string Collection = "tagCombinationLists";

    /// <summary>Deletes every list of the tenant.</summary>
    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        foreach (var list in await documentDatabase.GetAllAsync<TagCombinationList>(Collection, cancellationToken).ConfigureAwait(false))
            await documentDatabase.DeleteAsync(Collection, list.Id, cancellationToken).ConfigureAwait(false);
    }
}
