/*
 * The site as the tests start it: a form container block (published, and a draft as version 11)
 * and a block that is not a form in the CMS stand-in, a graph service stand-in on a free loopback
 * port, the site's services, then AddOptimizelyFormsContentGraph.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using EPiServer;
using EPiServer.Core;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.Security;
using GraphServiceStandIn;
using Microsoft.Extensions.DependencyInjection;
using Optimizely.Cms.Forms.Core.Model;
using Optimizely.Cms.Forms.DependencyInjection;
using Optimizely.ContentGraph.Cms.Configuration;
using SiteStandIn;
using Xunit;

// The permanent-link map of the CMS stand-in is static, as the host's service locator is.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests;

internal sealed class Host : IDisposable
{
    public readonly Guid FormGuid = Guid.NewGuid();
    public readonly InMemoryContentStore Store = new();
    public readonly FormContainerBlock Published;
    public readonly GraphService Graph;
    public readonly ServiceProvider Provider;

    public Host(Action<QueryOptions>? configure = null, Action<IServiceCollection>? register = null, string? serviceSecret = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        var options = new QueryOptions
        {
            GatewayAddress = address,
            AppKey = "app-key",
            SynchronizationEnabled = true,
            MaxBulkDocumentSizeBytes = 100_000
        };
        listener.Stop();
        configure?.Invoke(options);
        Graph = new GraphService(address, "app-key", serviceSecret ?? options.Secret);

        var english = CultureInfo.GetCultureInfo("en");
        var elements = new List<FormElement> { new() { Key = "email", ElementType = "Textbox", SortOrder = 1 } };
        Published = Store.Add(
            new FormContainerBlock { ContentLink = new(10), ContentGuid = FormGuid, Language = english, Status = VersionStatus.Published, Title = "Contact", Elements = elements },
            new AccessControlEntry("Everyone", AccessLevel.Read, SecurityEntityType.Role),
            new AccessControlEntry("Editors", AccessLevel.Edit, SecurityEntityType.Role),
            new AccessControlEntry("alice", AccessLevel.Read | AccessLevel.Edit, SecurityEntityType.User));
        Store.Add(new FormContainerBlock { ContentLink = new(10, 11), ContentGuid = FormGuid, Language = english, Status = VersionStatus.CheckedOut, Title = "Draft", Elements = elements });
        Store.Add(new BasicContent { ContentLink = new(20), ContentGuid = Guid.NewGuid(), Language = CultureInfo.GetCultureInfo("sv"), Status = VersionStatus.Published });

        var services = new ServiceCollection().AddSiteServices(Store, options);
        register?.Invoke(services);
        Provider = services.AddOptimizelyFormsContentGraph().BuildServiceProvider();
    }

    public string PublishedId => $"{FormGuid:N}_en_Published";

    public string DraftId => $"{FormGuid:N}_11_en_CheckedOut";

    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    public void Dispose()
    {
        Provider.Dispose();
        Graph.Dispose();
    }
}
