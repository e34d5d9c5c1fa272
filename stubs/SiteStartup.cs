/*
 * Stand-in for the site's own start-up, the part that runs before the plug-in is added: it
 * registers the CMS stand-in's content store under each CMS interface, the principal accessor,
 * logging, the graph options (as IOptions and as themselves), the smooth deploy store and the graph
 * package's own content and content-type indexers.
 */
using EPiServer;
using EPiServer.AddOns.Helpers;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Optimizely.ContentGraph.Cms.Configuration;
using Optimizely.ContentGraph.Cms.Core;
using Optimizely.ContentGraph.Cms.Core.Internal;
using Optimizely.ContentGraph.Cms.NetCore.Core.Internal;

namespace SiteStandIn;

public static class SiteStartup
{
    public static IServiceCollection AddSiteServices(this IServiceCollection services, InMemoryContentStore store, QueryOptions options)
    {
        ContentReferenceExtensions.PermanentLinkMapper = store;
        services.AddLogging();
        services.AddSingleton(store);
        services.AddSingleton<IContentLoader>(store);
        services.AddSingleton<IContentTypeRepository>(store);
        services.AddSingleton<IContentSecurityRepository>(store);
        services.AddSingleton<IPermanentLinkMapper>(store);
        services.AddSingleton<IContentIndexingLoader>(store);
        services.AddSingleton<ILanguagesResolver>(store);
        services.AddSingleton<IPrincipalAccessor, PrincipalAccessor>();
        services.AddSingleton(options);
        services.AddSingleton(Options.Create(options));
        services.AddSingleton<SmoothDeployJobStore>();
        services.AddSingleton<ISmoothDeployJobStore>(provider => provider.GetRequiredService<SmoothDeployJobStore>());
        services.AddSingleton<ContentIndexer>();
        services.AddSingleton<IContentIndexer>(provider => provider.GetRequiredService<ContentIndexer>());
        services.AddSingleton<ContentTypeIndexer>();
        services.AddSingleton<IContentTypeIndexer>(provider => provider.GetRequiredService<ContentTypeIndexer>());
        return services;
    }
}
