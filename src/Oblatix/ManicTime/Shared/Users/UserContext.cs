using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>The user that the code runs for, with its token and settings scope.</summary>
public record UserContext(ServerUser? User, AuthorizationToken Token, SettingsScope? SettingsScope)
{
    /// <summary>
    /// AsyncLocal flows into awaited continuations and started tasks, and a value set inside an
    /// async call does not leak back to its caller.
    /// </summary>
    private static readonly AsyncLocal<UserContext?> CurrentContext = new();

    public static UserContext? Current => CurrentContext.Value;

    /// <summary>Makes this the current context until the result is disposed.</summary>
    internal IDisposable Enter()
    {
        // Kept so that disposing restores the outer context when scopes nest; disposing scopes out
        // of order restores the wrong one.
        var previous = CurrentContext.Value;
        CurrentContext.Value = this;
        return new Exit(() => CurrentContext.Value = previous);
    }

    private sealed class Exit(Action exit) : IDisposable
    {
        public void Dispose() => exit();
    }
}

/// <summary>Requests run for a user, as when that user's connection made them.</summary>
public class UserConnectionContextScope(IUserDatabase userDatabase, int userId)
{
    public int UserId { get; } = userId;

    public async Task RunRequestAsync(string requestName, CancellationToken cancellationToken, Func<CancellationToken, Task> request)
    {
        // GetUsersAsync skips users marked deleted, so a deleted or unknown id runs the request
        // with a null user.
        var user = (await userDatabase.GetUsersAsync(cancellationToken, UserId).ConfigureAwait(false)).SingleOrDefault();
        // Disposed after the profiler task, so the context still holds while profiling ends.
        using var _ = new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(UserId)).Enter();
        using var __ = Profiling.Profiler.Task(requestName);
        await request(cancellationToken).ConfigureAwait(false);
    }
}

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext context);

    UserConnectionContextScope CreateScopeFromConnection(int userId);
}

public class UserContextScopeFactory(IUserDatabase userDatabase) : IUserContextScopeFactory
{
    public IDisposable Create(UserContext context) => context.Enter();

    public UserConnectionContextScope CreateScopeFromConnection(int userId) => new(userDatabase, userId);
}
