/*
 * Registers ASP.NET Core data protection on hosts other than Windows, storing its keys through the
 * file repository resolved from the Autofac container, with the framework's XML key encryption
 * switched off.
 */
using System.Security.Cryptography;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

internal static class DataProtectionConfiguration
{
    public static void AddContainerKeyRepository(this IServiceCollection services, IContainer container)
    {
        if (!OperatingSystem.IsWindows())
            services.AddDataProtection()
                .AddKeyManagementOptions(options =>
                {
                    // The container must already hold a FileXmlRepository registration by the time
                    // these key management options are first read.
                    options.XmlRepository = container.Resolve<FileXmlRepository>();

                    // Disable DataProtection encryption (since ManicTime installation is on-premise)
                    options.XmlEncryptor = new NullXmlEncryptor();
                });
    }
}
