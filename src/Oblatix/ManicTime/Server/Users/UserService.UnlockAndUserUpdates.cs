/*
 * Changes stored server users: unlocking a locked ManicTime account once its lock secret matches,
 * refreshing profile details from Active Directory, recording a mail error and setting a primary
 * team. Each change builds a modified copy of a user and writes it back through the user database.
 * Each public method opens a profiler scope first.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	/// <summary>
	/// Throws if any of the four inputs is empty, and returns null when no stored user matches the
	/// type and key or the lock secrets differ. The lookup uses CancellationToken.None, so only the
	/// final save honours the caller's token.
	/// </summary>
	public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task();

		// Throws InvalidCastException when the source is not a ManicTimeUser.
		var manicTimeUser = (ManicTimeUser)user;

		if (string.IsNullOrEmpty(manicTimeUser.LockSecret)
		    || string.IsNullOrEmpty(manicTimeUser.Password)
		    || string.IsNullOrEmpty(manicTimeUser.Token)
		    || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
		{
			throw new ArgumentException("UnlockUser arguments are missing.");
		}

		var serverUsers = await _userDatabase
			.GetAsync(UserDatabaseQuery.All
				.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), CancellationToken.None)
			.ConfigureAwait(false);

		// SingleOrDefault throws if more than one stored user shares this type and key.
		var serverUser = serverUsers.SingleOrDefault();

		if (serverUser is null
		    || serverUser.LockSecret is null
		    || !LockSecretsMatch(TripleDesCipher.Decrypt(serverUser.LockSecret), manicTimeUser.LockSecret))
		{
			return null;
		}

		var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password!);
		// The password is hashed one way, but the cookie secret and token are encrypted, so they
		// can be decrypted again later.
		var cookieHash = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
		var tokenHash = TripleDesCipher.Encrypt(manicTimeUser.Token);

		var unlockedUser = serverUser.Unlock(passwordHash, tokenHash, cookieHash);

		return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
	}

	private static bool LockSecretsMatch(string? storedSecret, string? providedSecret)
	{
		if (storedSecret is null || providedSecret is null)
		{
			return false;
		}

		// The comparison takes the same time however many leading bytes match. Inputs of different
		// byte lengths give false.
		return CryptographicOperations.FixedTimeEquals(
			Encoding.UTF8.GetBytes(storedSecret),
			Encoding.UTF8.GetBytes(providedSecret));
	}

	public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task();

		// Users are updated one at a time, so an exception stops the remaining users.
		foreach (var user in users)
		{
			await UpdateUserDetailsFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task UpdateUserDetailsFromActiveDirectoryAsync(
		ServerUser user,
		CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task();

		var windowsUserId = new WindowsUserId(user.UserKey);
		var windowsUser = new WindowsUser(windowsUserId);

		var details = await windowsUser.GetUserDetailsAsync();

		// When no details come back, the user is left unchanged.
		if (details is null)
		{
			return;
		}

		var updatedUser = user with
		{
			DisplayName = details.Name,
			Email = details.Email,
			Title = details.Title,
			Department = details.Department,
			Office = details.Office
		};

		// Saves only when a field actually changed, which skips needless database writes.
		if (updatedUser.IsEqual(user) is false)
		{
			await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task();

		var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken)
			.ConfigureAwait(false))
			.SingleOrDefault();

		if (user == null)
		{
			throw new ArgumentException($"User with id {userId} could not be found.");
		}

		// A mail error is recorded only for ManicTime users with a non-empty lock secret; any
		// other user throws.
		if (user.UserType != "ManicTime")
		{
			throw new InvalidOperationException("Invalid user type");
		}

		if (string.IsNullOrEmpty(user.LockSecret))
		{
			throw new InvalidOperationException("Invalid user active status.");
		}

		user = user.SetMailError(mailError);

		await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
	}

	public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
	{
		using var _ = Profiler.Task();

		var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
			.ConfigureAwait(false))
			.SingleOrDefault();

		// Unlike SetMailErrorAsync, a missing user gives null instead of an exception. A null
		// primaryTeamId is passed on to SetPrimaryTeamId unchanged.
		if (user == null)
		{
			return null;
		}

		user = user.SetPrimaryTeamId(primaryTeamId);

		return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
	}
}
