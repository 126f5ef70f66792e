using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

public enum ServerRoleId
{
    /// <summary>May do every operation.</summary>
    FullAdmin,
}

public static class ServerRoleIdExtensions
{
    public static string ToRoleId(this ServerRoleId roleId) => roleId.ToString();
}

/// <summary>A server role and the ids of its users.</summary>
public record ServerRole(string Id, int[] UserIds);

/// <summary>Server roles as documents of the "serverRoles" collection, by role id.</summary>
public class ServerRoleDatabase(DocumentDatabase documentDatabase)
{
    private const string Collection = "serverRoles";
    private ServerRole[] _roles = [];

    /// <summary>Loads the roles that List gives.</summary>
    public async Task InitAsync(CancellationToken cancellationToken) =>
        _roles = await documentDatabase.GetAllAsync<ServerRole>(Collection, cancellationToken).ConfigureAwait(false);

    public ServerRole[] List() => _roles;

    public Task<ServerRole[]> GetAllAsync(CancellationToken cancellationToken = default) => documentDatabase.GetAllAsync<ServerRole>(Collection, cancellationToken);

    public async Task AddUserToRoleAsync(string roleId, int userId, CancellationToken cancellationToken)
    {
        var role = await documentDatabase.GetAsync<ServerRole>(Collection, roleId, cancellationToken).ConfigureAwait(false) ?? new ServerRole(roleId, []);
        if (!role.UserIds.Contains(userId))
            await documentDatabase.PutAsync(Collection, roleId, role with { UserIds = [.. role.UserIds, userId] }, cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        foreach (var role in await GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (role.UserIds.Contains(userId))
                await documentDatabase.PutAsync(Collection, role.Id, role with { UserIds = role.UserIds.Where(id => id != userId).ToArray() }, cancellationToken).ConfigureAwait(false);
        }
    }
}
