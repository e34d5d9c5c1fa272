/*
 * Turns form container content into bulk streams for the graph service and sends them through the
 * forms client. IndexDataAsync loads each reference under an administrator principal, keeps only
 * form container blocks, and writes an operation line followed by the serialized form data for
 * each one. DeleteDataAsync filters candidates through ShouldBeRemoved and writes delete operation
 * lines. Both use GetId, so an index and a later delete for the same guid, WorkID, language and
 * status address the same document, and both compare the payload size with the configured bulk
 * limit. PartialIndexSchemaAsync sends the form content-type schema on its own.
 */
using EPiServer;
using EPiServer.AddOns.Helpers;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Forms.Implementation.Elements;
using EPiServer.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Optimizely.ContentGraph.Cms.Configuration;
using Optimizely.ContentGraph.Cms.Models.Internal;
using Optimizely.ContentGraph.Cms.NetCore.Core.Internal;
using Optimizely.ContentGraph.Core.Api.Models;
using Optimizely.ContentGraph.Core.Api.Responses;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Optimizely.Cms.Forms.ContentGraph;

internal class FormIndexer
{
    private readonly OptimizelyFormsClient _client;
    private readonly FormSerializer _formSerializer;
    private readonly IContentIndexingLoader _contentIndexingLoader;
    private readonly IOptions<QueryOptions> _queryOptions;
    private readonly IPrincipalAccessor _principalAccessor;
    private readonly IContentLoader _contentLoader;
    private readonly ILogger<FormIndexer> _logger;
    private readonly IContentTypeRepository _contentTypeRepository;
    private readonly ISmoothDeployJobStore _smoothDeployJobStore;

    /// <summary>
    /// Resolved once, on first use. With the default Lazy mode, a failure is cached and rethrown on
    /// every later read, and the try blocks below turn it into Error responses.
    /// </summary>
    private readonly Lazy<int> _formContainerContentTypeId;

    public FormIndexer(OptimizelyFormsClient client,
        FormSerializer formSerializer,
        IContentIndexingLoader contentIndexingLoader,
        IOptions<QueryOptions> queryOptions,
        IPrincipalAccessor principalAccessor, 
        IContentLoader contentLoader,
        IContentTypeRepository contentTypeRepository,
        ILogger<FormIndexer> logger,
        ISmoothDeployJobStore smoothDeployJobStore)
    {
        _client = client;
        _formSerializer = formSerializer;
        _contentIndexingLoader = contentIndexingLoader;
        _queryOptions = queryOptions;
        _principalAccessor = principalAccessor;
        _contentLoader = contentLoader;
        _contentTypeRepository = contentTypeRepository;
        _logger = logger;

        _formContainerContentTypeId = new Lazy<int>(GetFormContainerContentTypeId);
        _smoothDeployJobStore = smoothDeployJobStore;
    }

    /// <summary>
    /// Both a missing content type and any repository failure are logged and rethrown, so the Lazy
    /// value never holds an invalid id.
    /// </summary>
    private int GetFormContainerContentTypeId()
    {
        try
        {
            var contentType = _contentTypeRepository.Load<FormContainerBlock>();
            if (contentType is null)
            {
                _logger.LogError("FormContainerBlock content type could not be found during lazy initialization.");
                throw new InvalidOperationException("FormContainerBlock content type could not be found during lazy initialization.");
            }
            return contentType.ID;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize FormContainerBlock content type for FormIndexer.");
            throw;
        }
    }

    /// <summary>
    /// Cancellation is checked after the schema JSON is built and before it is sent.
    /// </summary>
    public async Task<Response> PartialIndexSchemaAsync(CancellationToken cancellationToken)
    {
        var jsonStringType = _formSerializer.CreateJsonFormContentTypes();
        cancellationToken.ThrowIfCancellationRequested();

        return await _client.SyncPartialContentTypeAsync(jsonStringType, cancellationToken);
    }

    public async Task<Response> IndexDataAsync(ContentReference contentReference, CancellationToken cancellationToken)
        => await IndexDataAsync(new List<ContentReference> {contentReference}, cancellationToken);

    public async Task<Response> IndexDataAsync(IEnumerable<ContentReference> contentReferences, CancellationToken cancellationToken)
    {
        // This check sits outside the try, so a cancellation before any work throws to the caller
        // instead of becoming an Error response.
        cancellationToken.ThrowIfCancellationRequested();

        var totalContetSb = new StringBuilder();
        try
        {

            // Loads run under a generic identity named form-indexer in the Administrators role,
            // set through the principal accessor until the using block ends.
            using (var scope = new PrincipalScope(
                       new System.Security.Principal.GenericPrincipal(
                           new System.Security.Principal.GenericIdentity("form-indexer"),
                           new[] { "Administrators" }),
                       _principalAccessor))
            {
                foreach (var contentReference in contentReferences)
                {
                    var content = _contentIndexingLoader.Load(contentReference);
                    // References that fail to load or are not form containers are skipped
                    // silently; if none qualify, the payload stays empty.
                    if (content != null && content.ContentTypeID == _formContainerContentTypeId.Value)
                    {

                        // Status and publish dates are null for content that is not IVersionable,
                        // and language falls back to an empty string when the content is not
                        // ILocale.
                        var status = (content as IVersionable)?.Status.ToString();
                        var language = (content as ILocale)?.Language?.Name ?? string.Empty;
                        var startPublish = (content as IVersionable)?.StartPublish;
                        var stopPublish = (content as IVersionable)?.StopPublish;
                        var streamOperation = new StreamIndexOperation<string>()
                        {
                            Id = GetId(contentReference.GetContentGuid(), contentReference.WorkID, language, status),
                            LanguageRouting = language
                        };

                        if (_smoothDeployJobStore.LoadJobState().HasActiveSlot)
                        {
                            streamOperation.Version = "new";
                        }

                        // Each document takes two lines, the operation header and then its data,
                        // which is the bulk stream layout passed to the client.
                        totalContetSb.AppendLine(JsonSerializer.Serialize<StreamIndexOperation>(streamOperation));

                        totalContetSb.AppendLine(
                            await _formSerializer.CreateJsonFormContainerData(
                                contentReference.GetContentGuid(), language, contentReference.WorkID.ToString(CultureInfo.InvariantCulture), status, startPublish, stopPublish, cancellationToken));
                    }
                }

                var jsonData = totalContetSb.ToString();
                // Nothing qualified, so success is returned without calling the service.
                if (string.IsNullOrEmpty(jsonData))
                {
                    return new Response { Result = Result.Success };
                }

                // Encoding.Unicode counts UTF-16 bytes, two per ordinary character, so a
                // 1,000-character ASCII payload counts as 2,000 bytes against
                // MaxBulkDocumentSizeBytes.
                if (Encoding.Unicode.GetByteCount(jsonData) > _queryOptions.Value.MaxBulkDocumentSizeBytes)
                {
                    await Task.FromCanceled(cancellationToken);
                }

                return await _client.SyncContentDataAsync(jsonData, cancellationToken);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to index form data.");
            return new Response { Result = Result.Error, WarningMessage = e.Message };
        }
    }

    public async Task<Response> DeleteDataAsync(DeleteItemModel deleteItem, CancellationToken cancellationToken = default)
        => await DeleteDataAsync(new List<DeleteItemModel> { deleteItem }, cancellationToken);

    public async Task<Response> DeleteDataAsync(IEnumerable<DeleteItemModel> deleteItems, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // With synchronization disabled, nothing is filtered or loaded, and the caller gets
        // HandlerUnavailable with status 405.
        if (!_queryOptions.Value.SynchronizationEnabled)
            return await CreateSynchronizationDisabledResponse();


        // No version status is passed, so only the guid and the WorkID decide; null items and null
        // guids are dropped.
        var deleteItemsAr = deleteItems.Where(i => ShouldBeRemoved(i?.ContentGuid, default, i?.WorkID)).ToArray();
        if (!deleteItemsAr.Any())
        {
            return new Response { Result = Result.Success };
        }

        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Deleting forms content from: {DeleteItems}", deleteItemsAr);
        
        var deletedItems = new List<DeleteItemModel>();
        var totalContent = new StringBuilder();
        try
        {
            foreach (var deleteItem in deleteItemsAr)
            {
                // Content is null when the guid does not load, so such items are left out of the
                // stream.
                _contentLoader.TryGet<IContent>(deleteItem.ContentGuid, out var content);

                if ((content != null) && content.ContentTypeID == _formContainerContentTypeId.Value)
                {
                    deletedItems.Add(deleteItem);

                    // A null status gives the bare guid as the id; otherwise the id takes the same
                    // form that IndexDataAsync builds.
                    var streamOperation = new StreamDeleteOperation
                    {
                        Id = GetId(deleteItem.ContentGuid, deleteItem.WorkID, deleteItem.Language,
                            deleteItem.Status?.ToString()),
                        LanguageRouting = deleteItem.Language,
                        HardDeleted = deleteItem.HardDeleted
                    };

                    totalContent.AppendLine(JsonSerializer.Serialize(streamOperation));
                }
            }

            var jsonStringValue = totalContent.ToString();

            if (string.IsNullOrEmpty(jsonStringValue))
            {
                return new Response { Result = Result.Success };
            }

            if (Encoding.Unicode.GetByteCount(jsonStringValue) > _queryOptions.Value.MaxBulkDocumentSizeBytes)
            {
                await Task.FromCanceled(cancellationToken);
            }

            var result = await _client.SyncContentDataAsync(jsonStringValue, cancellationToken);
            // Set to the number of delete operations actually written to the stream.
            result.SentItemsCount = deletedItems.Count;
           
            if (result.Result == Result.Success)
                _logger.LogInformation("Successfully deleted contents: {DeleteItems}. JournalId: {JournalId}",
                    deletedItems, result.Value.JournalId);
            else
                _logger.LogError("Failed to delete contents: {DeleteItems}. Response: {Response}", deletedItems,
                    JsonSerializer.Serialize(result));
            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to delete form data.");
            return new Response { Result = Result.Error, WarningMessage = e.Message };
        }
    }

    private static Task<Response> CreateSynchronizationDisabledResponse()
    {
        return Task.FromResult<Response>(new Response
        {
            Result = Result.HandlerUnavailable,
            Error = new ResponseError
            {
                Message = "Synchronization is disabled",
                Status = 405
            }
        });
    }

    /// <summary>
    /// Virtual, so a subclass can change the filter. Examples: a guid with WorkID 3 returns true
    /// without loading anything; WorkID 0 with no status returns true only when the content cannot
    /// be loaded or is marked deleted; a missing guid always returns false.
    /// </summary>
    protected virtual bool ShouldBeRemoved(Guid? contentGuid, VersionStatus? versionStatus, int? workID)
    {
        if (!contentGuid.HasValue)
        {
            return false;
        }

        if ((versionStatus.HasValue && versionStatus != VersionStatus.Published) || workID > 0)
        {
            return true;
        }

        return !_contentLoader.TryGet<IContent>(contentGuid.Value, out var content) || content.IsDeleted;
    }

    /// <summary>
    /// The guid is written in N format, 32 hex digits without hyphens. With a null status the id is
    /// the guid alone. A nonzero WorkID with a status other than Published gives
    /// guid_5_en_CheckedOut, while Published or WorkID 0 gives guid_en_Published.
    /// </summary>
    private static string GetId(Guid? contentGuid, int? workId, string language, string status)
    {
        var formId = (contentGuid ?? Guid.Empty).ToString("N");
        
        if(status == null)
        {
            return formId;
        }
        
        if (workId.HasValue && workId != 0 && !string.Equals(status, VersionStatus.Published.ToString(), StringComparison.Ordinal))
        {
            return $"{formId}_{workId}_{language}_{status}";
        }        

        return $"{formId}_{language}_{status}";
    }
}
