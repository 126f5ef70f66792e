/*
 * Serves the admin endpoints that prepare tracker client setup: returning the stored deployment
 * content, checking a client account, and downloading the content as a settings file. Every action
 * requires an authenticated user and asserts the CreateSetup operation on the caller's token
 * before doing anything else. Each call takes a fresh snapshot of the global settings, so the
 * actions share no state between requests. How an account is checked depends on the configured
 * authentication type: ManicTime accounts are looked up in the user database, and other names are
 * validated as Windows accounts.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    using System.Runtime.Versioning;
    using Oblatix.ManicTime.Server.Security;
    using Oblatix.ManicTime.Shared.Helpers;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using System;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IUserDatabase _userDatabase;
        private readonly ILogger<SetupController> _logger;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            ILogger<SetupController> logger
        )
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings          = globalAppSettings;
            _userDatabase               = userDatabase;
            _logger                     = logger;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global", Justification = "Controller actions cannot have modified accessibility.")]
        public DeploymentFileDto Get()
        {
            this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
            deploymentContent.AssertExists(true);
            return deploymentContent;
        }

        [Authorize]
        [HttpGet]
        [Route("checkUser")]
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global", Justification = "Controller actions cannot have modified accessibility.")]
        public async Task<object> CheckUser(
            string clientUsername,
            string clientPassword,
            bool updateClientPassword,
            CancellationToken cancellationToken
        )
        {
            this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            try
            {
                if (string.IsNullOrEmpty(clientUsername))
                {
                    return ClientValidStatus.Invalid;
                }

                var authType = _globalAppSettings.GetSnapshot().AuthenticationType();

                // For ManicTime authentication the name is matched in lowercase and the password
                // is never checked.
                if (authType == "ManicTime")
                {
                    // Username is passed as just an account name without username\ part

                    var users = await _userDatabase.GetAsync(
                        UserDatabaseQuery.All.WithUserTypeAndKey("ManicTime", clientUsername.ToLower()),
                        cancellationToken
                    );
                    if (users.Length == 0)
                    {
                        return ClientValidStatus.Invalid;
                    }

                    // Among matching users, only one without a LockSecret counts as usable. None
                    // gives Locked and exactly one gives Valid. Two or more make SingleOrDefault
                    // throw, and the catch below turns that into Invalid.
                    var user = users.SingleOrDefault(a => a.LockSecret == null);
                    return user == null ? ClientValidStatus.Locked : ClientValidStatus.Valid;
                }

                var split = clientUsername.Split('\\');

                if (split.Length != 2)
                {
                    return ClientValidStatus.Invalid;
                }

                // When the client password is not being updated, the submitted password is ignored
                // and the one already stored in the deployment content's server settings is
                // validated instead; a missing server section gives a null password.
                if (!updateClientPassword)
                {
                    var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                    deploymentContent.AssertExists();
                    clientPassword = deploymentContent?.Server?.Password;
                }

                return CheckWindowsUser(split[0], split[1], clientPassword)
                    ? ClientValidStatus.Valid
                    : ClientValidStatus.Invalid;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }

        [SupportedOSPlatform("windows")]
        private bool CheckWindowsUser(string domain, string username, string password)
        {
            // A domain equal to this machine's name, compared ignoring case, is checked against
            // local accounts; any other value is treated as an Active Directory domain.
            var contextType = domain.EqualsIgnoringCase(Environment.MachineName)
                ? ContextType.Machine
                : ContextType.Domain;

            try
            {
                using var principal = new PrincipalContext(contextType, domain);
                // Reaching the machine or domain can fail; such errors are logged and reported as
                // a failed check instead of reaching the caller.
                return principal.ValidateCredentials(username, password);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error checking Windows user {user}", username);
                return false;
            }
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global", Justification = "Controller actions cannot have modified accessibility.")]
        public object Post(
            CancellationToken cancellationToken
        )
        {
            this._authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            Response.ContentType = MediaTypes.ApplicationJson;
            // The attachment disposition makes a browser save the response as
            // ManicTimeTrackerSettings.json instead of showing it.
            Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

            var deploymentFileDto = _globalAppSettings.GetSnapshot().GetDeploymentContent();

            // Missing content or a missing server section is created empty, so the URL default
            // below always has an object to write to.
            if (deploymentFileDto == null)
            {
                deploymentFileDto = new DeploymentFileDto();
            }

            var serverSettingsDto = deploymentFileDto.Server;

            if (serverSettingsDto == null)
            {
                serverSettingsDto = deploymentFileDto.Server = new ClientSettingsServerDto();
            }

            if (serverSettingsDto.Url == null)
            {
                serverSettingsDto.Url = $"{Request.Scheme}://{Request.Host}";
            }

            deploymentFileDto._override = "forbid";

            // The file is indented, uses camelCase names and leaves out null properties, so unset
            // settings are left out of the client file instead of being written as null.
            return Json(
                deploymentFileDto, new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new CamelCasePropertyNamesContractResolver()
                }
            );
        }
    }
}
