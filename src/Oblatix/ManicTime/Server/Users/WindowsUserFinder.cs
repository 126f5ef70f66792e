/*
 * Resolves Windows accounts and their directory details. Find and FindBySecurityId turn a name or
 * a SID into a WindowsUser whose details lookup is this finder's GetUserDetailsAsync. That lookup
 * runs on a worker thread, queries the local machine first and the domain second, and logs errors,
 * yielding null rather than throwing.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users
{
    public class WindowsUserFinder : IWindowsUserFinder
    {
        [SupportedOSPlatform("windows")]
        public WindowsUser Find(string username)
        {
            // A bare name gets the machine's NetBIOS domain, so "name" becomes "DOMAIN\name".
            // Names with a backslash or in user@domain form are used as given.
            var usernameWithDomain = username.Contains('\\') || username.Contains('@') ? username :  SharedWindowsHelper.GetMachineNetBiosDomain() + @"\" + username;
            var ntAccount = new NTAccount(usernameWithDomain);
            try
            {
                return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
            }
            catch(SystemException)
            {
                // Unmapped or untranslatable names end here, since IdentityNotMappedException is a
                // SystemException.
                return null;
            }
        }

        [SupportedOSPlatform("windows")]
        public WindowsUser FindBySecurityId(string securityIdentifier)
        {
            // A malformed SID string makes the SecurityIdentifier constructor throw, and that
            // exception reaches the caller.
            return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
        }

        [SupportedOSPlatform("windows")]
        public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
                    {
                        try
                        {
                            // Machine comes first, so a local account wins over a domain account;
                            // the domain is queried only when the machine yields no name.
                            var contextTypes = new[] { ContextType.Machine, ContextType.Domain };
                            foreach(var contextType in contextTypes)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                var userDetails = GetUserDetails(securityIdentifier, contextType);
                                cancellationToken.ThrowIfCancellationRequested();
                                if(userDetails?.Name != null)
                                {
                                    return userDetails;
                                }
                            }
                        }
                        catch(Exception exception)
                        {
                            // Cancellation thrown inside the loop is caught here too, so a
                            // cancelled lookup is logged and returns null instead of ending as a
                            // cancelled task.
                            ApplicationLog.WriteError(exception);
                        }

                        return null;
                    }, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private UserDetails GetUserDetails(string sid, ContextType contextType)
        {
            try
            {
                using(var context = new PrincipalContext(contextType))
                {
                    using var user = UserPrincipal.FindByIdentity(context, sid);
                    if(user != null)
                    {
                        // Name falls back to the principal's Name when the principal has no
                        // display name.
                        return new UserDetails(user.DisplayName ?? user.Name, user.EmailAddress) { FirstName = user.GivenName, LastName = user.Surname };
                    }
                }
            }
            catch(Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }

            return null;
        }

        [SupportedOSPlatform("windows")]
        private WindowsUser FindByIdentityReference(IdentityReference identityReference)
        {
            try
            {                
                var ntAccount = identityReference.Translate(typeof(NTAccount));
                // The translated account value, in DOMAIN\name form, becomes Username.
                return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetUserDetailsAsync);
            }
            catch(IdentityNotMappedException)
            {
                return null;
            }
        }
    }
}
