/*
 * Holds the setup form fields: server URL, data folder choice and path, log-on account, client
 * credentials, and flags for updating passwords and for choosing which account the client logs on
 * or sends as.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    public class SetupPostViewModel
    {
        public string ServerUrl { get; set; }

        public string DataFolderOption { get; set; }

        public string DataFolder { get; set; }

        public string LogOnAs { get; set; }

        public string ClientUsername { get; set; }

        public string ClientPassword { get; set; }

        public bool UpdateClientPassword { get; set; }

        public bool UpdatePassword { get; set; }

        public bool LogOnAsFollowingMtAuth { get; set; }

        public string ClientUsernameMtAuth { get; set; }

        public bool SendAsFollowingUser { get; set; }
    }
}
