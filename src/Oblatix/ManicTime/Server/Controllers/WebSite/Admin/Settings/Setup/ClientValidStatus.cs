namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>Whether a tracker may sign in as a user.</summary>
public enum ClientValidStatus
{
    Valid,
    Invalid,
    Locked,
}
