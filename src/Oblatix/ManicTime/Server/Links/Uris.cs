/*
 * Builds absolute URLs for the server's API endpoints. Each public method names a path under
 * "/api/" and passes it to CreateUri, which adds the current request's scheme and host through
 * UrlHelper. When query parameter names are given, CreateUri also appends placeholders of the form
 * "name={name}", and the calling method fills them in with string Replace. LinksModule registers
 * Uris as IUris with Autofac, so consumers receive it by dependency injection.
 */
using System.Xml;
using Autofac;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Links
{
    public class Uris : IUris
    {
        /// <summary>
        /// Supplies the scheme and host, so the links carry the address the client used to reach
        /// the server.
        /// </summary>
        private readonly UrlHelper _urlHelper;

        public Uris(UrlHelper urlHelper)
        {
            _urlHelper = urlHelper;
        }

        public string Home()
        {
            return CreateUri("");
        }

        public string Timelines()
        {
            return CreateUri("timelines");
        }

        public string Token()
        {
            return CreateUri("token");
        }
        
        public string Environments()
        {
            return CreateUri("environments");
        }

        public string Environment(string environmentId)
        {
            return CreateUri("environments/" + environmentId);
        }

        public string Screenshots()
        {
            return CreateUri("screenshots");
        }

        public string ScreenshotsEnvironment(string environmentId)
        {
            return CreateUri("screenshots/" + environmentId);
        }

        public string ScreenshotsByQuery(string environmentId)
        {
            return CreateUri("screenshots/" + environmentId + "/byquery");
        }
                
        public string ListScreenshots(string environmentId)
        {
            return CreateUri("screenshots/" + environmentId + "/list");
        }
 
        public string ListScreenshotsUpdates(string environmentId, string updatedAfterTimestamp)
        {
            // CreateUri returns ".../list?updatedAfterTimestamp={updatedAfterTimestamp}", and
            // Replace swaps in the given value; for "123" the query becomes
            // "?updatedAfterTimestamp=123".
            return CreateUri("screenshots/" + environmentId + "/list", "updatedAfterTimestamp")
                .Replace("{updatedAfterTimestamp}", updatedAfterTimestamp);
        }

        public string Screenshot(string environmentId, string fileName)
        {
            return CreateUri("screenshots/" + environmentId + "/" + fileName);
        }

        public string GenerateScreenshotThumbnails(string environmentId)
        {
            return CreateUri("screenshots/" + environmentId + "/generateThumbnails");
        }

        public string Timeline(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey);
        }
        
        public string TimelineChanges(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/changes");
        }
        
        public string TimelineActivities(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/activities");
        }
        public string TimelineActivityUpdates(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/activityupdates");
        }

        public string TimelineUpdatedActivities(
            string timelineKey,
            DateTime fromTime,
            DateTime toTime,
            RandomSequence updatedAfterTimestamp)
        {
            // Without a timestamp the plain activities URL has no query string, so the Replace
            // calls below find no placeholders and fromTime and toTime are left out of the link.
            var uri = updatedAfterTimestamp == null
                ? TimelineActivities(timelineKey)
                : CreateUri("timelines/" + timelineKey + "/activities", "fromTime", "toTime", "updatedAfterTimestamp");

            // Times are written in XML Schema dateTime form with no time-zone suffix. A null
            // timestamp becomes an empty string, but in that case no placeholder remains for it to
            // fill.
            return uri
                .Replace("{fromTime}", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified))
                .Replace("{toTime}", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified))
                .Replace("{updatedAfterTimestamp}", updatedAfterTimestamp?.Format() ?? "");
        }

        public string TimelineProperties(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/properties");
        }

        public string TagCombinationList()
        {
            return CreateUri("tagcombinationlist");
        }

        public string ClientState()
        {
            return CreateUri("clientState");
        }

        public string ClientSettings()
        {
            return CreateUri("clientSettings");
        }

        public string AvailableTagcombinationList()
        {
            return CreateUri("availabletagcombinationlist");
        }

         
        private string CreateUri(string path, params string[] parameters) 
            => _urlHelper.GetAbsoluteUrl("/api/" + path) + CreateParameters(parameters);

        /// <summary>
        /// For "fromTime" and "toTime" this yields "?fromTime={fromTime}&amp;toTime={toTime}". The
        /// tripled braces in the interpolated string produce literal braces around each name. An
        /// empty or null array gives an empty string.
        /// </summary>
        private static string CreateParameters(string[] parameters) =>
            parameters is { Length: > 0 }
                ? "?" + string.Join(
                    "&",
                    parameters.Select(parameter => $"{parameter}={{{parameter}}}")
                        .ToArray())
                : string.Empty;

        

    }

    /// <summary>
    /// Autofac module that makes Uris the implementation resolved for IUris.
    /// </summary>
    public class LinksModule: Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<Uris>().As<IUris>();
        }
    }
}
