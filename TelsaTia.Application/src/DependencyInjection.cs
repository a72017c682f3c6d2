using System.Reflection;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Fiscal;
using TelsaTia.Application.Fiscal.MyInvois;
using TelsaTia.Application.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TelsaTia.Application;

public static class DependencyInjection
{
    /// <summary>
    /// Registers the services of the Application. Each one lives for the request (scoped), since
    /// most hold the request's context or database; the ones that keep state across requests
    /// (the login lockout, the fiscal breaker) and the key options are singletons.
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.TryAddSingleton<LoginAttempts>();
        services.TryAddSingleton<FiscalBreaker>();
        services.TryAddSingleton(new LicenseKeyOptions());
        services.TryAddScoped<IFiscalGateway, UnconfiguredFiscalGateway>();
        services.AddSingleton<IFiscalProvider>(_ => new MyInvoisProvider());

        // Every other concrete class with a public constructor, except records (data), exceptions,
        // options, edit models and the classes that implement an interface of their own.
        var skip = new[] { "Edit", "Model", "Options", "Request", "Intake", "Design", "Config", "Settings" };
        foreach (var t in typeof(DependencyInjection).Assembly.GetExportedTypes())
        {
            if (!t.IsClass || t.IsAbstract || t.IsGenericTypeDefinition || t.GetConstructors().Length == 0
                || t.GetMethod("<Clone>$") is not null || typeof(Exception).IsAssignableFrom(t)
                || skip.Any(s => t.Name.EndsWith(s, StringComparison.Ordinal))
                || t.GetInterfaces().Length > 0 || t.GetCustomAttribute<System.Runtime.CompilerServices.CompilerGeneratedAttribute>() is not null)
                continue;
            services.TryAddScoped(t);
        }
        return services;
    }
}
