/*
 * Runs the rest of the pipeline and then, if the response is a 401 that has not started and whose
 * WWW-Authenticate header is exactly Bearer, writes a home resource body holding one link to the
 * token endpoint. The body goes through the first Newtonsoft JSON output formatter in the MVC
 * options. Its media type is drawn from the request's Accept header or, when that is absent, its
 * Content-Type.
 */
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Links;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg
{
    public class RopcgResponseMiddleware
    {
        private readonly RequestDelegate _next;

        public RopcgResponseMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context, IUris uris, IOptions<MvcOptions> options, IHttpResponseStreamWriterFactory writerFactory)
        {
            await _next.Invoke(context);

            // A single value equal to Bearer is required; a challenge with parameters such as
            // Bearer error="invalid_token" does not match.
            if (context.Response.Headers[HeaderNames.WWWAuthenticate] == "Bearer")
            {
                if (context.Response is {StatusCode: StatusCodes.Status401Unauthorized, HasStarted: false})
                {
                    var resource = new V3HomeResource()
                    {
                        Links = new[]
                        {
                            V3Link.Create("manictime/token", uris.Token()),
                        }
                    };

                    // First throws if no Newtonsoft JSON formatter is registered.
                    NewtonsoftJsonOutputFormatter formatter = options.Value.OutputFormatters.OfType<NewtonsoftJsonOutputFormatter>().First();
                    var wc = new OutputFormatterWriteContext(context.Response.HttpContext, writerFactory.CreateWriter, typeof(V3HomeResource), resource);

                    // Only the first header value is split, so application/json, text/plain gives
                    // two candidates; entries keep any parameters, and application/json;q=0.9
                    // would not equal a plain supported type.
                    var requestedMediaTypes = (
                        context.Request.Headers[HeaderNames.Accept].FirstOrDefault() ??
                        context.Request.Headers[HeaderNames.ContentType].FirstOrDefault() ??
                        ""
                    ).Split(',').Select(a => a.Trim());

                    // The first supported media type that the request names is used; with no
                    // match the formatter picks its own content type.
                    if (formatter.SupportedMediaTypes.FirstOrDefault(a => requestedMediaTypes.Any(c => c.Equals(a, StringComparison.OrdinalIgnoreCase))) is { } mt)
                        wc.ContentType = new StringSegment(mt);

                    await formatter.WriteAsync(wc);
                }
            }
        }
    }
}
