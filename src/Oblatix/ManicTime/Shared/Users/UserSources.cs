namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Where a user comes from: its type and key identify it.</summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }

    /// <summary>Null when the details can't be had within the timeout.</summary>
    Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string? Name, string? Email)
{
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? Title { get; init; }
    public string? Department { get; init; }
    public string? Office { get; init; }
}

/// <summary>A password user, keyed by its lower-cased username; the secrets come in plain text.</summary>
public class ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null,
    string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null) : IUserSource
{
    public string UserType => "ManicTime";
    public string UserKey => Username.ToLowerInvariant();
    public string Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; init; }

    public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult(new UserDetails(DisplayName ?? Username, null));
}

/// <summary>A Windows account's security id.</summary>
public record WindowsUserId(string SecurityId);

public static class UserTypeAndKey
{
    public static string Format(string userType, string userKey) => userType + ":" + userKey;
}

public class GetOrCreateUserResult(ServerUser user, bool createNew)
{
    public ServerUser User { get; } = user;
    public bool CreateNew { get; } = createNew;
}

public class UserNotFoundException() : Exception("User not found.");

/// <summary>An alias username ("alias:name"); empty for a plain username.</summary>
public readonly record struct UserAlias(string? Alias)
{
    public bool IsEmpty => string.IsNullOrEmpty(Alias);

    public static UserAlias Parse(string username) =>
        new(username.StartsWith("alias:", StringComparison.OrdinalIgnoreCase) ? username["alias:".Length..] : null);
}
