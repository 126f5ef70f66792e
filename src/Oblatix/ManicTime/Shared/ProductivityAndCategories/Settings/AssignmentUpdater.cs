using System.Collections.Immutable;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>An assignment of categories, by its unique name, made for a user.</summary>
public record Assignment(string UniqueName, int UserId);

/// <summary>A category rule that a user made.</summary>
public record CategoryRule(int UserId, string Category);

/// <summary>The category rules of an assignment, by timeline.</summary>
public record TimelineMappings(ImmutableDictionary<long, ImmutableArray<CategoryRule>> UsersCategoryRuleMappings)
{
    /// <summary>
    /// Returns a copy; this instance is unchanged.
    /// </summary>
    public TimelineMappings WithCategoryRuleMappings(ImmutableDictionary<long, ImmutableArray<CategoryRule>> mappings) => this with { UsersCategoryRuleMappings = mappings };
}

public record AssignmentData(ImmutableDictionary<Assignment, TimelineMappings> AssignmentCategoryMappings);

/// <summary>
/// Changes the stored assignments (the "assignments" collection) in memory; CommitAsync writes
/// them, and disposing without it changes nothing.
/// </summary>
public sealed class AssignmentUpdater : IDisposable
{
    private const string Collection = "assignments";
    private readonly DocumentDatabase _documentDatabase;
    /// <summary>
    /// Holds the assignments as loaded. CommitAsync deletes those of them that are no longer in
    /// Data.
    /// </summary>
    private readonly ImmutableDictionary<Assignment, TimelineMappings> _stored;

    internal AssignmentUpdater(DocumentDatabase documentDatabase, ImmutableDictionary<Assignment, TimelineMappings> stored)
    {
        _documentDatabase = documentDatabase;
        _stored = stored;
        Data = new AssignmentData(stored);
    }

    public AssignmentData Data { get; private set; }

    internal static async Task<AssignmentUpdater> LoadAsync(DocumentDatabase documentDatabase, CancellationToken cancellationToken)
    {
        var stored = await documentDatabase.GetAllAsync<StoredAssignment>(Collection, cancellationToken).ConfigureAwait(false);
        // ToImmutableDictionary throws ArgumentException if two stored documents hold equal
        // assignments.
        return new AssignmentUpdater(documentDatabase, stored.ToImmutableDictionary(a => a.Assignment, a => a.Mappings));
    }

    /// <summary>Replaces the mappings of the assignment with that name, in the store at once.</summary>
    public async Task AddOrUpdateAsync(string uniqueName, TimelineMappings mappings, CancellationToken cancellationToken)
    {
        // First throws InvalidOperationException when no assignment has this name, so this cannot
        // add a new one.
        var assignment = Data.AssignmentCategoryMappings.Keys.First(a => a.UniqueName == uniqueName);
        Data = new AssignmentData(Data.AssignmentCategoryMappings.SetItem(assignment, mappings));
        // Written at once, unlike deletions, which wait for CommitAsync. The document id is the
        // unique name.
        await _documentDatabase.PutAsync(Collection, uniqueName, new StoredAssignment(assignment, mappings), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Nothing is removed from the store until CommitAsync.
    /// </summary>
    public void DeleteAll() => Data = new AssignmentData(ImmutableDictionary<Assignment, TimelineMappings>.Empty);

    public void DeleteRange(Func<Assignment, bool> predicate) =>
        Data = new AssignmentData(Data.AssignmentCategoryMappings.RemoveRange(Data.AssignmentCategoryMappings.Keys.Where(predicate)));

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        // Deletes come first, then every remaining assignment is rewritten. Each write stands
        // alone, so a failure partway leaves the earlier writes in place.
        foreach (var assignment in _stored.Keys.Where(a => !Data.AssignmentCategoryMappings.ContainsKey(a)))
            await _documentDatabase.DeleteAsync(Collection, assignment.UniqueName, cancellationToken).ConfigureAwait(false);
        foreach (var (assignment, mappings) in Data.AssignmentCategoryMappings)
            await _documentDatabase.PutAsync(Collection, assignment.UniqueName, new StoredAssignment(assignment, mappings), cancellationToken).ConfigureAwait(false);
    }

    public void Dispose()
    {
    }

    internal record StoredAssignment(Assignment Assignment, TimelineMappings Mappings);
}

public class AssignmentUpdaterFactory(DocumentDatabase documentDatabase)
{
    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) => AssignmentUpdater.LoadAsync(documentDatabase, cancellationToken);
}
