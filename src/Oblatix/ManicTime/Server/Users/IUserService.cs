using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}

public interface IWindowsUserFinder
{
    WindowsUser Find(string username);

    WindowsUser FindBySecurityId(string securityIdentifier);
}
