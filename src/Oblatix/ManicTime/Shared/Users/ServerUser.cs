namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user of the server. Password, Token, CookieSecret, LockSecret and PasswordResetSecret hold
/// stored forms (a hash, or TripleDES-encrypted text); a user with a lock secret is locked.
/// </summary>
public record ServerUser
{
    public int UserId { get; init; }
    public string UserType { get; init; } = "";
    public string UserKey { get; init; } = "";
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? Email { get; set; }
    public string? Title { get; init; }
    public string? Department { get; init; }
    public string? Office { get; init; }
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
    public string? WindowsAccount { get; init; }
    public SavedManicTimeUsername[] Usernames { get; init; } = [];
    public string? Password { get; init; }
    public string? Token { get; set; }
    public string? CookieSecret { get; set; }
    public string? LockSecret { get; init; }
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? VerificationToken { get; init; }
    public string? MailError { get; init; }
    public int? PrimaryTeamId { get; init; }
    public bool Active { get; set; } = true;
    public bool Deleted { get; init; }

    /// <summary>
    /// UserId stays 0, so SaveAsync gives the user the next id; Active starts true.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string? email) =>
        new() { UserType = userType, UserKey = userKey, Username = username, DisplayName = name, Email = email };

    /// <summary>A null e-mail keeps the stored one.</summary>
    public ServerUser Update(string username, string name, string userKey, string? email = null) =>
        this with { Username = username, DisplayName = name, UserKey = userKey, Email = email ?? Email };

    /// <summary>
    /// Locking keeps the stored password, token and cookie secret; Unlock replaces all three and
    /// clears the lock secret.
    /// </summary>
    public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret };

    public ServerUser Unlock(string password, string token, string cookieSecret) =>
        this with { LockSecret = null, Password = password, Token = token, CookieSecret = cookieSecret };

    public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) =>
        this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

    public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

    public ServerUser ResetPassword(string password, string token, string cookieSecret) =>
        RemoveResetPassword() with { Password = password, Token = token, CookieSecret = cookieSecret };

    /// <summary>Sets the password whether or not a reset was asked for.</summary>
    public ServerUser ResetPasswordHard(string password, string token, string cookieSecret) => ResetPassword(password, token, cookieSecret);

    /// <summary>
    /// Same effect as Deactivate: only Active is cleared, and queries treat an inactive user as
    /// archived.
    /// </summary>
    public ServerUser Archive() => this with { Active = false };

    public ServerUser Deactivate() => this with { Active = false };

    /// <summary>
    /// Only flags the user; the document stays, and default queries skip it.
    /// </summary>
    public ServerUser Delete() => this with { Deleted = true };

    public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => this with { PrimaryTeamId = primaryTeamId };

    /// <summary>
    /// Record == compares the Usernames array by reference, and SequenceEqual also compares its
    /// elements, each by record value equality.
    /// </summary>
    public bool IsEqual(ServerUser other) => this == other && Usernames.SequenceEqual(other.Usernames);

    /// <summary>The teams the user belongs to as primary member.</summary>
    public int[] GetTeams() => PrimaryTeamId is { } id ? [id] : [];
}

public enum ManicTimeUsernameKindCode
{
    Normal,
}

/// <summary>A username of a user, with the rename asked for it.</summary>
public record SavedManicTimeUsername
{
    public string? Value { get; init; }
    public ManicTimeUsernameKindCode Kind { get; init; }
    public bool IsNewRenameUsername { get; init; }
    public string? RenameUsername { get; set; }
}
