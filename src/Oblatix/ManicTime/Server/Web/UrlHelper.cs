/*
 * Builds absolute URLs from the scheme and host of the request captured at construction.
 */
namespace Oblatix.ManicTime.Server.Web;

public class UrlHelper(IHttpContextAccessor httpContext)
{
    private readonly HttpContext _httpContext = httpContext.HttpContext!;

    public string GetAbsoluteUrl(string relativeUrl)
    {
        return _httpContext.Request.Scheme + "://" + _httpContext.Request.Host + relativeUrl;
    }
}
