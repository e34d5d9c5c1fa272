/*
 * Wraps services that the host registered before the plug-in: each earlier registration of T is
 * replaced by one of the same lifetime that builds the earlier implementation (instance, factory
 * or type) and hands it to the interceptor.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Optimizely.Cms.Forms.ContentGraph.Internal.PreventCollisions;

internal static class ServiceCollectionExtensions
{
    public static IServiceCollection Intercept<T>(this IServiceCollection services, Func<IServiceProvider, T, T> interceptor)
        where T : class
    {
        for (var i = 0; i < services.Count; i++)
        {
            var descriptor = services[i];
            if (descriptor.ServiceType != typeof(T) || descriptor.IsKeyedService)
            {
                continue;
            }

            services[i] = new ServiceDescriptor(
                typeof(T),
                provider => interceptor(provider, (T)CreateInstance(provider, descriptor)),
                descriptor.Lifetime);
        }

        return services;
    }

    private static object CreateInstance(IServiceProvider provider, ServiceDescriptor descriptor) =>
        descriptor.ImplementationInstance
        ?? descriptor.ImplementationFactory?.Invoke(provider)
        ?? ActivatorUtilities.CreateInstance(provider, descriptor.ImplementationType!);
}
