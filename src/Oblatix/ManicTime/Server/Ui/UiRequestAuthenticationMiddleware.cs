/*
 * Authenticates UI request posts before later middleware runs. Invoke reads the route data, and
 * only for the UiRequests controller's Post action with a requestName value does it look that name
 * up in the request type cache. When the type found carries a UiRequestAttribute whose Access is
 * set, the policy evaluator's authentication step runs with the default authorization policy,
 * which can populate the request's user. The request always continues to the next delegate,
 * whatever the outcome.
 */
using System.Reflection;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using RequestCache = Oblatix.ManicTime.Shared.Mediator.RequestTypeCache;

namespace Oblatix.ManicTime.Server.Ui
{
    public class UiRequestAuthenticationMiddleware
    {
        private readonly RequestDelegate _next;

        public UiRequestAuthenticationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            if(GetUiRequestName(context.GetRouteData()) is {} requestName)
            {
                await AuthenticateUiRequestAsync(context, requestName);
            }

            await _next(context);
        }

        private static string GetUiRequestName(RouteData routeData)
        {
            // Returns null for any other route, or when a route value is missing or is not a
            // string.
            return routeData.Values["controller"] as string == "UiRequests" && routeData.Values["action"] as string == "Post" ? routeData.Values["requestName"] as string : null;
        }

        private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
        {
            var requestTypeCache = context.RequestServices.GetRequiredService<RequestCache>();
            // An unknown name (null type), a type without the attribute and Unspecified access all
            // skip authentication.
            if(requestTypeCache.GetType(requestName)?.GetCustomAttribute<UiRequestAttribute>() is {Access: not UiRequestAccess.Unspecified})
            {
                var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
                var authorizationPolicy = await policyProvider.GetDefaultPolicyAsync();
                var policyEvaluator = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
                // The result is discarded, so this middleware never short-circuits the request.
                await policyEvaluator.AuthenticateAsync(authorizationPolicy, context);
            }
        }
    }
}
