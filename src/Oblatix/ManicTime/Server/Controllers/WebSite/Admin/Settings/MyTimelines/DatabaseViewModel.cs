/*
 * Carries summary data about one database for display as plain settable properties with no logic:
 * identity, users, device, timeline count, update time, versions, permission flags, and nested
 * timeline and screenshot diagnostics view models.
 */
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.Models;
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class DatabaseViewModel
    {
        public string DatabaseId { get; set; }
        public string[] Usernames { get; set; }
        public string[] UserDisplayNames { get; set; }
        public string DeviceDisplayName { get; set; }
        /// <summary>
        /// Set independently of Timelines; nothing here keeps this count equal to Timelines.Length.
        /// </summary>
        public int NoOfTimelines { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public string[] Versions { get; set; }
        public bool CanRename { get; set; }
        public bool CanDelete { get; set; }
        public bool IsServerDatabase { get; set; }
        public TimelineViewModel[] Timelines { get; set; }
        public ScreenshotsDiagnosticsViewModel[] ScreenshotsDiagnostics { get; set; }
    }
}
