/*
 * Stand-in for the graph integration package that the site installs beside the plug-in: its
 * options, models, responses, stream operations, connection handlers and the interfaces of its
 * indexers, with plain content and content-type indexers that record what they were asked and
 * answer Success. Only the members that the plug-in calls.
 */
using System.Text.Json.Serialization;
using EPiServer.Core;
using Optimizely.ContentGraph.Cms.Models.Internal;
using Optimizely.ContentGraph.Cms.NetCore.Core;
using Optimizely.ContentGraph.Core.Api.Responses;

namespace Optimizely.ContentGraph.Cms.Configuration
{
    public class QueryOptions
    {
        public string GatewayAddress { get; set; } = string.Empty;
        public string AppKey { get; set; } = string.Empty;
        public string? Secret { get; set; }
        public bool SynchronizationEnabled { get; set; }
        public long MaxBulkDocumentSizeBytes { get; set; }
    }
}

namespace Optimizely.ContentGraph.Cms.Models.Internal
{
    public class DeleteItemModel
    {
        public Guid ContentGuid { get; set; }
        public int WorkID { get; set; }
        public string Language { get; set; } = string.Empty;
        public VersionStatus? Status { get; set; }
        public bool HardDeleted { get; set; }
    }

    public class DeleteByPathModel
    {
    }

    public class ContentTypeMetadata
    {
        public List<ContentTypePropertyMetadata> Properties { get; } = new();
    }

    public class ContentTypePropertyMetadata
    {
        public ContentTypePropertyMetadata(string name) => Name = name;

        public string Name { get; }
        public string Type { get; set; } = string.Empty;
    }

    public class ContentTypeSerializeResult
    {
        public IEnumerable<string> Languages { get; set; } = Array.Empty<string>();
        public IDictionary<string, ContentTypeMetadata> ContentTypes { get; } = new Dictionary<string, ContentTypeMetadata>();
    }
}

namespace Optimizely.ContentGraph.Cms.Core
{
    public interface IContentIndexer
    {
        ContentIndexingScope IndexingScope { get; }
        Task BufferedIndexAsync(ContentReference contentReference, CancellationToken cancellationToken = default);
        Task BufferedIndexAsync(IEnumerable<ContentReference> contentReferences, CancellationToken cancellationToken = default);
        Task<Response> DeleteAsync(DeleteByPathModel deleteItem);
        Task<Response> DeleteAsync(IEnumerable<DeleteByPathModel> deleteItems, CancellationToken cancellationToken = default);
        Task<Response> DeleteAsync(DeleteItemModel deleteItem);
        Task<Response> DeleteAsync(IEnumerable<DeleteItemModel> deleteItems, CancellationToken cancellationToken = default);
        Task<Response> IndexAsync(ContentReference contentReference, bool throughEventHub = true, CancellationToken cancellationToken = default);
        Task<IEnumerable<Response>> IndexAsync(IEnumerable<ContentReference> contentReferences, bool throughEventHub = true, CancellationToken cancellationToken = default);
    }

    /// <summary>The package's own content indexer, recording each call by name and argument.</summary>
    public class ContentIndexer : IContentIndexer
    {
        public List<string> Calls { get; } = new();

        public ContentIndexingScope IndexingScope { get; } = new();

        public Task BufferedIndexAsync(ContentReference contentReference, CancellationToken cancellationToken = default) =>
            Record($"BufferedIndex {contentReference}");

        public Task BufferedIndexAsync(IEnumerable<ContentReference> contentReferences, CancellationToken cancellationToken = default) =>
            Record($"BufferedIndex {string.Join(", ", contentReferences)}");

        public Task<Response> DeleteAsync(DeleteByPathModel deleteItem) => Record("DeleteByPath");

        public Task<Response> DeleteAsync(IEnumerable<DeleteByPathModel> deleteItems, CancellationToken cancellationToken = default) =>
            Record($"DeleteByPath x{deleteItems.Count()}");

        public Task<Response> DeleteAsync(DeleteItemModel deleteItem) => Record($"Delete {deleteItem.ContentGuid:N}");

        public Task<Response> DeleteAsync(IEnumerable<DeleteItemModel> deleteItems, CancellationToken cancellationToken = default) =>
            Record($"Delete {string.Join(", ", deleteItems.Select(i => i.ContentGuid.ToString("N")))}");

        public Task<Response> IndexAsync(ContentReference contentReference, bool throughEventHub = true, CancellationToken cancellationToken = default) =>
            Record($"Index {contentReference} throughEventHub={throughEventHub}");

        public async Task<IEnumerable<Response>> IndexAsync(IEnumerable<ContentReference> contentReferences, bool throughEventHub = true, CancellationToken cancellationToken = default) =>
            new[] { await Record($"Index {string.Join(", ", contentReferences)} throughEventHub={throughEventHub}") };

        /// <summary>
        /// Every indexer call in this stub only appends a line to Calls and answers Success at
        /// once, with no request made, unlike the package's indexer, which sends the content to the
        /// graph service and answers with what the service returned.
        /// </summary>
        private Task<Response> Record(string call)
        {
            Calls.Add(call);
            return Task.FromResult(new Response { Result = Result.Success });
        }
    }
}

namespace Optimizely.ContentGraph.Cms.Core.Internal
{
    public interface IContentTypeIndexer
    {
        Task<Response> IndexAsync(CancellationToken cancellationToken = default);
    }

    public interface ILanguagesResolver
    {
        IEnumerable<string> GetUsedLanguages();
    }

    /// <summary>The package's own content-type indexer, counting its calls.</summary>
    public class ContentTypeIndexer : IContentTypeIndexer
    {
        public int Calls { get; private set; }

        /// <summary>
        /// This stub only counts the call and answers Success, unlike the package's content-type
        /// indexer, which builds the content-type schema and sends it to the graph service.
        /// </summary>
        public Task<Response> IndexAsync(CancellationToken cancellationToken = default)
        {
            Calls++;
            return Task.FromResult(new Response { Result = Result.Success });
        }
    }
}

namespace Optimizely.ContentGraph.Cms.NetCore.Core
{
    public class ContentIndexingScope
    {
    }
}

namespace Optimizely.ContentGraph.Cms.NetCore.Core.Internal
{
    public interface IContentIndexingLoader
    {
        IContent? Load(ContentReference contentReference);
    }

    public record SmoothDeployJobState(bool HasActiveSlot);

    public interface ISmoothDeployJobStore
    {
        SmoothDeployJobState LoadJobState();
    }

    /// <summary>Holds whether a smooth deploy has a new slot open; the host sets it.</summary>
    public class SmoothDeployJobStore : ISmoothDeployJobStore
    {
        public bool HasActiveSlot { get; set; }

        public SmoothDeployJobState LoadJobState() => new(HasActiveSlot);
    }
}

namespace Optimizely.ContentGraph.Core
{
    public interface IClient
    {
    }
}

namespace Optimizely.ContentGraph.Core.Api.Models
{
    /// <summary>The bulk action line that announces the document on the next line.</summary>
    public class StreamIndexOperation
    {
        [JsonIgnore] public string Id { get; set; } = string.Empty;
        [JsonIgnore] public string? LanguageRouting { get; set; }
        [JsonIgnore] public string? Version { get; set; }

        [JsonPropertyName("index")]
        public Dictionary<string, string?> Index => Version is null
            ? new() { ["_id"] = Id, ["language_routing"] = LanguageRouting }
            : new() { ["_id"] = Id, ["language_routing"] = LanguageRouting, ["version"] = Version };
    }

    public class StreamIndexOperation<T> : StreamIndexOperation
    {
    }

    public class StreamDeleteOperation
    {
        [JsonIgnore] public string Id { get; set; } = string.Empty;
        [JsonIgnore] public string? LanguageRouting { get; set; }
        [JsonIgnore] public bool HardDeleted { get; set; }

        [JsonPropertyName("delete")]
        public Dictionary<string, object?> Delete =>
            new() { ["_id"] = Id, ["language_routing"] = LanguageRouting, ["hard_deleted"] = HardDeleted };
    }
}

namespace Optimizely.ContentGraph.Core.Api.Responses
{
    public enum Result { Success, Failure, Error, HandlerUnavailable }

    public class ResponseError
    {
        public string? Message { get; set; }
        public int? Status { get; set; }
    }

    public class Response
    {
        public Result Result { get; set; }
        public ResponseError? Error { get; set; }
        public string? WarningMessage { get; set; }
        public int SentItemsCount { get; set; }
    }

    public class ValueResponse<T> : Response
    {
        public T Value { get; set; } = default!;
    }

    public class StreamResponse
    {
        public string? JournalId { get; set; }
    }
}

namespace Optimizely.ContentGraph.Core.Connection
{
    /// <summary>Chains the handlers in the order given over the inner handler.</summary>
    public class DelegatingHandlerFactory
    {
        private readonly Func<DelegatingHandler[]> _handlers;

        public DelegatingHandlerFactory(Func<DelegatingHandler[]> handlers) => _handlers = handlers;

        public HttpMessageHandler Create(HttpMessageHandler innerHandler)
        {
            foreach (var handler in Enumerable.Reverse(_handlers()))
            {
                handler.InnerHandler = innerHandler;
                innerHandler = handler;
            }
            return innerHandler;
        }
    }

    /// <summary>Pass-through: a non-success answer reaches the client as it is.</summary>
    public class ServiceExceptionHandler : DelegatingHandler
    {
    }

    /// <summary>Pass-through: no retry policy.</summary>
    public class PolicyHandler : DelegatingHandler
    {
    }
}
