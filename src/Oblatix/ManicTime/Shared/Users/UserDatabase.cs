using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Which users to read: by default every one but those marked deleted.</summary>
public record UserDatabaseQuery
{
    /// <summary>
    /// Includes archived users but not those marked deleted.
    /// </summary>
    public static readonly UserDatabaseQuery All = new();

    public int[]? UserIds { get; init; }
    public (string UserType, string UserKey)? UserTypeAndKey { get; init; }
    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserTypeAndKey = (userType, userKey) };

    /// <summary>
    /// A null UserIds matches every user, while an empty array matches none.
    /// </summary>
    public bool IsMatch(ServerUser user) =>
        (UserIds == null || UserIds.Contains(user.UserId))
        && (UserTypeAndKey == null || (user.UserType == UserTypeAndKey.Value.UserType && user.UserKey == UserTypeAndKey.Value.UserKey))
        && (IncludeArchived || user.Active)
        && (IncludeMarkedAsDeleted || !user.Deleted);
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    /// <summary>Saves the user; a new user (id 0) gets the next id.</summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

    /// <summary>Creates the user of a source; a password user with a lock secret starts locked.</summary>
    Task<ServerUser> CreateAsync(IUserSource userSource, int? primaryTeamId, string verificationToken, bool initializePersonalAccountRoles, CancellationToken cancellationToken);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}

/// <summary>Users as documents of the "users" collection, by id.</summary>
public class UserDatabase(DocumentDatabase documentDatabase) : IUserDatabase
{
    private const string Collection = "users";
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    /// <summary>
    /// Reads the whole collection and filters it in memory.
    /// </summary>
    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        (await documentDatabase.GetAllAsync<ServerUser>(Collection, cancellationToken).ConfigureAwait(false)).Where(query.IsMatch).ToArray();

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    /// <summary>
    /// With no ids the params array is empty, so nothing is returned.
    /// </summary>
    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) => GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Saves in this instance are serialized, so two new users saved at once cannot both be
        // given the same next id.
        await _saveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (user.UserId == 0)
                user = user with { UserId = await documentDatabase.NextIdAsync(Collection, cancellationToken).ConfigureAwait(false) };
            // Keyed by the id in decimal; a put under an existing key replaces that document.
            await documentDatabase.PutAsync(Collection, user.UserId.ToString(), user, cancellationToken).ConfigureAwait(false);
            return user;
        }
        finally
        {
            _saveLock.Release();
        }
    }

    public async Task<ServerUser> CreateAsync(IUserSource userSource, int? primaryTeamId, string verificationToken, bool initializePersonalAccountRoles, CancellationToken cancellationToken)
    {
        // The lookup gets 10 seconds; null details give an empty name and no e-mail.
        var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
        var user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username, details?.Name ?? "", details?.Email)
            .SetPrimaryTeamId(primaryTeamId) with { VerificationToken = verificationToken };
        // Only a ManicTimeUser with a non-empty lock secret starts locked, and the secret is
        // stored encrypted.
        if (userSource is ManicTimeUser { LockSecret: { Length: > 0 } lockSecret })
            user = user.Lock(TripleDesCipher.Encrypt(lockSecret));
        return await SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the document itself, unlike ServerUser.Delete, which only sets a flag.
    /// </summary>
    public Task DeleteAsync(int userId, CancellationToken cancellationToken) => documentDatabase.DeleteAsync(Collection, userId.ToString(), cancellationToken);
}
