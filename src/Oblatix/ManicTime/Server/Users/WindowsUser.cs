/*
 * Represents a Windows account keyed by its security ID string, with an optional DOMAIN\name
 * username and an injected lookup for directory details. GetUserDetailsAsync runs that lookup
 * against a timeout. The first-name, last-name and email getters block on it, so each of those
 * calls repeats the lookup.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    [SupportedOSPlatform("windows")]
    public class WindowsUser : IUserSource
    {
        /// <summary>
        /// Receives UserKey and a token that is cancelled as soon as the timeout race ends.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

        public string UserType => "Windows";

        public string UserKey { get; }

        public string Username { get; }

        public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            UserKey = securityId;
            Username = username;
            _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
        }

        /// <summary>
        /// Leaves Username null and looks details up through a new WindowsUserFinder.
        /// </summary>
        public WindowsUser(WindowsUserId windowsUserId)
            : this(windowsUserId.SecurityId, null, new WindowsUserFinder().GetUserDetailsAsync)
        {
        }

        public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null)
        {
            if (windowsIdentity == null)
                throw new ArgumentNullException(nameof(windowsIdentity));

            // An anonymous identity has no user SID to use as the key.
            if (windowsIdentity.User == null)
                throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));

            return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
        }

        public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var task = _getUserDetailsBySidAsync(UserKey, cancellationTokenSource.Token);
            // Example: a 30 second timeout gives a 30000 ms delay, and if the delay wins the
            // method returns null. A delay cancelled by the caller's token also ends the race, so
            // caller cancellation returns null too unless the lookup finished first.
            var completedTask = await Task.WhenAny(task, Task.Delay((int)timeout.TotalMilliseconds, cancellationTokenSource.Token)).ConfigureAwait(false);
            // Stops whichever of the lookup and the delay is still running.
            cancellationTokenSource.Cancel();
            if (task != completedTask)
            {
                return null;
            }

            return await task.ConfigureAwait(false);
        }

        public Task<UserDetails> GetUserDetailsAsync() => GetUserDetailsAsync(TimeSpan.FromSeconds(30), CancellationToken.None);

        /// <summary>The account name without its domain.</summary>
        public string GetUsername() => Username?.Split('\\')[^1];

        /// <summary>The "DOMAIN\name" form.</summary>
        public string GetFullAccountName() => Username;

        /// <summary>
        /// Blocks the calling thread for up to 30 seconds and returns null when the lookup times
        /// out or finds nothing.
        /// </summary>
        public string GetFirstName() => GetUserDetailsAsync().GetAwaiter().GetResult()?.FirstName;

        public string GetLastName() => GetUserDetailsAsync().GetAwaiter().GetResult()?.LastName;

        public string GetEmail() => GetUserDetailsAsync().GetAwaiter().GetResult()?.Email;
    }
}
