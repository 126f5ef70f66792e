using Autofac;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Web;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>The sign-in classes: data-protection key storage, the caller's token and user, the request's URLs.</summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<FileXmlRepository>().SingleInstance();
        builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>().SingleInstance();
        builder.RegisterType<AuthorizationTokenAccessor>().As<IAuthorizationTokenAccessor>();
        builder.RegisterType<UserAccessor>().As<IUserAccessor>();
        builder.RegisterType<UrlHelper>();
    }
}
