/*
 * Holds a role name and two user-name arrays as plain data.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Roles
{
    public class SaveRoleGetModel
    {
        public string Name { get; set; }

        public string[] AllUsers { get; set; }

        public string[] Users { get; set; }
    }
}
