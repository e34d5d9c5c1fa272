/*
 * The host's part, as a site's start-up would do it: content in the CMS stand-in (a form container
 * block, published and as a newer draft, and one block that is not a form), the graph service
 * stand-in started at GRAPH_GATEWAY_ADDRESS, the site's services, then AddOptimizelyFormsContentGraph.
 * It runs schema sync, index and delete through the resolved indexers and prints each Response and
 * what the graph service holds after it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer;
using EPiServer.Core;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.Security;
using GraphServiceStandIn;
using Microsoft.Extensions.DependencyInjection;
using Optimizely.Cms.Forms.Core.Model;
using Optimizely.Cms.Forms.DependencyInjection;
using Optimizely.ContentGraph.Cms.Configuration;
using Optimizely.ContentGraph.Cms.Core;
using Optimizely.ContentGraph.Cms.Core.Internal;
using Optimizely.ContentGraph.Cms.Models.Internal;
using Optimizely.ContentGraph.Core.Api.Responses;
using SiteStandIn;

var options = new QueryOptions
{
    GatewayAddress = Environment.GetEnvironmentVariable("GRAPH_GATEWAY_ADDRESS") ?? "http://127.0.0.1:8765/",
    AppKey = "example-app-key",
    Secret = Convert.ToBase64String("example-secret"u8),
    SynchronizationEnabled = true,
    MaxBulkDocumentSizeBytes = 1_000_000
};
// It starts listening before any indexer runs. Because it is declared before the provider, it is
// disposed after it.
using var graph = new GraphService(options.GatewayAddress, options.AppKey, options.Secret);

var store = new InMemoryContentStore();
// Both form versions below share this guid, so they are one content item; the delete at the end
// finds the draft by this guid.
var formGuid = Guid.NewGuid();
var english = CultureInfo.GetCultureInfo("en");
var elements = new List<FormElement>
{
    new() { Key = "name", ElementType = "TextboxElementBlock", SortOrder = 1, Properties = { ["Label"] = "Name" } },
    new() { Key = "message", ElementType = "TextareaElementBlock", SortOrder = 2, Properties = { ["Label"] = "Message" } }
};
// The store keys access entries by content ID (10 here), so the draft added next, which has no
// entries of its own, is covered by these too.
store.Add(
    new FormContainerBlock { ContentLink = new(10), ContentGuid = formGuid, Language = english, Status = VersionStatus.Published, StartPublish = new DateTime(2026, 12, 1), Title = "Contact us", Elements = elements },
    new AccessControlEntry("Everyone", AccessLevel.Read, SecurityEntityType.Role),
    new AccessControlEntry("alice", AccessLevel.Read | AccessLevel.Edit, SecurityEntityType.User),
    new AccessControlEntry("bob", AccessLevel.Edit, SecurityEntityType.User));
// WorkID 11 makes this a version of item 10 rather than a new item. It reuses the same elements
// list, so both versions hold the same element objects.
store.Add(new FormContainerBlock { ContentLink = new(10, 11), ContentGuid = formGuid, Language = english, Status = VersionStatus.CheckedOut, Title = "Contact us (draft)", Elements = elements });
// The store numbers content types in the order it first sees them, so FormContainerBlock got ID 1
// and this BasicContent gets ID 2.
store.Add(new BasicContent { ContentLink = new(20), ContentGuid = Guid.NewGuid(), Language = english, Status = VersionStatus.Published });

var services = new ServiceCollection().AddSiteServices(store, options).AddOptimizelyFormsContentGraph();
using var provider = services.BuildServiceProvider();

// The schema is read only after the sync has finished. If it never arrived, Schema stays null and
// the parse throws.
Print("Schema sync", await provider.GetRequiredService<IContentTypeIndexer>().IndexAsync());
Console.WriteLine($"Graph service holds the schema: {JsonSerializer.Serialize(JsonDocument.Parse(graph.Schema!).RootElement)}");

var indexer = provider.GetRequiredService<IContentIndexer>();
// The three references are the published form, its draft and the block that is not a form. The
// result is turned into an array to fill Print's params.
Print("Index", (await indexer.IndexAsync(new[] { new ContentReference(10), new ContentReference(10, 11), new ContentReference(20) })).ToArray());
PrintDocuments();

// This names only the draft (WorkID 11, CheckedOut), so the published form's document is expected
// to remain.
Print("Delete", await indexer.DeleteAsync(new DeleteItemModel { ContentGuid = formGuid, WorkID = 11, Language = "en", Status = VersionStatus.CheckedOut }));
PrintDocuments();

void Print(string job, params Response[] responses)
{
    // Without the enum converter, Result would print as a number (Success as 0).
    var printOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
    // Serializing as object writes the runtime type's properties, so a derived response such as
    // ValueResponse<T> also shows its Value.
    Console.WriteLine($"{job}: {string.Join(" ", responses.Select(r => JsonSerializer.Serialize<object>(r, printOptions)))}");
}

void PrintDocuments()
{
    // Each read of Documents copies the store under its lock, so this count and the loop below
    // come from two separate copies.
    Console.WriteLine($"Graph service holds {graph.Documents.Count} document(s):");
    foreach (var (id, document) in graph.Documents)
    {
        // The key is the _id from the index line, and Body is the document line exactly as the
        // service received it.
        Console.WriteLine($"  {id}: {document.Body}");
    }
}
