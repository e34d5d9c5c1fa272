/*
 * Registers the form indexer, serializer, client and transformer as singletons. It then wraps the
 * graph's content-type indexer and content indexer so that each wrapper gets the shared
 * FormIndexer beside the previously registered implementation, and finally adds the forms core
 * services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Optimizely.ContentGraph.Cms.Core.Internal;
using Optimizely.Cms.Forms.ContentGraph;
using Optimizely.Cms.Forms.ContentGraph.Internal.PreventCollisions;
using Optimizely.Cms.Forms.Core.DependencyInjection;

namespace Optimizely.Cms.Forms.DependencyInjection;

/// <summary>
/// Extension methods for setting up Optimizely Forms content graph services in an Microsoft.Extensions.DependencyInjection.IServiceCollection.
/// </summary>
public static class OptimizelyFormsContentGraphCollectionExtensions
{
    /// <summary>
    /// Add content graph services for Optimizely Forms.
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <returns>Returns <see cref="IServiceCollection"/></returns>
    public static IServiceCollection AddOptimizelyFormsContentGraph(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAddSingleton keeps any earlier registration of the same type, so a host can register
        // its own implementation before calling this.
        services.TryAddSingleton<FormIndexer>();
        services.TryAddSingleton<FormSerializer>();
        services.TryAddSingleton<OptimizelyFormsClient>();
        services.TryAddSingleton<FormContainerModelTransformer>();

        // The factory gets the service provider and the indexer registered before; the
        // null-forgiving operator relies on FormIndexer being registered above.
        services.Intercept<IContentTypeIndexer>((locator, defaultContentTypeIndexer) =>
            new InterceptedContentTypeIndexer(locator.GetService<FormIndexer>()!, defaultContentTypeIndexer));

        services.Intercept<Optimizely.ContentGraph.Cms.Core.IContentIndexer>((locator, defaultContentIndexer) =>
            new InterceptedContentIndexer(locator.GetService<FormIndexer>()!, defaultContentIndexer));

        services.AddOptimizelyFormsCore();

        return services;
    }
}
