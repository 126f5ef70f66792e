using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>What the current user may do with another user.</summary>
public enum ServerUserOperation
{
    Edit,
    ChangePassword,
    Archive,
    Unarchive,
    Delete,
}

/// <summary>
/// The operations allowed on one user: any user may be edited; a password user's password may be
/// changed under the password authentication type; others than the current user may be archived
/// and deleted; an archived user may be brought back while the licence has room.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation> { ServerUserOperation.Edit };
        if (authenticationType == "ManicTime" && user.UserType == "ManicTime")
            operations.Add(ServerUserOperation.ChangePassword);
        if (user.UserId != currentUserId)
        {
            operations.Add(user.Active ? ServerUserOperation.Archive : ServerUserOperation.Unarchive);
            operations.Add(ServerUserOperation.Delete);
        }

        if (!user.Active && !isUserCountBelowLicenseLimit)
            operations.Remove(ServerUserOperation.Unarchive);
        return operations;
    }
}

/// <summary>The allowed operations of many users, each user's worked out once.</summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder builder)
{
    private readonly Dictionary<int, IReadOnlySet<ServerUserOperation>> _operations = new();

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        if (!_operations.TryGetValue(user.UserId, out var operations))
            _operations[user.UserId] = operations = builder.GetAllowedOperations(user);
        return operations;
    }
}
