/*
 * Decorates the graph's content indexer so that form data is indexed and deleted alongside regular
 * content. Index and delete-by-item calls go first to the wrapped indexer and then to FormIndexer.
 * Their two responses are merged into one that succeeds only if both succeed, preferring the
 * content error over the form error. Buffered indexing and delete-by-path go straight to the
 * wrapped indexer with no form step.
 */
using EPiServer.Core;
using Optimizely.ContentGraph.Cms.Core;
using Optimizely.ContentGraph.Cms.Models.Internal;
using Optimizely.ContentGraph.Cms.NetCore.Core;
using Optimizely.ContentGraph.Core.Api.Responses;

namespace Optimizely.Cms.Forms.ContentGraph;

internal class InterceptedContentIndexer : IContentIndexer
{
    private readonly FormIndexer _formIndexer;
    private readonly IContentIndexer _contentIndexer;

    public InterceptedContentIndexer(FormIndexer formIndexer, IContentIndexer contentIndexer)
    {
        this._formIndexer = formIndexer;
        this._contentIndexer = contentIndexer;
    }

    /// <summary>
    /// Exposes the wrapped indexer's scope unchanged.
    /// </summary>
    public ContentIndexingScope IndexingScope => this._contentIndexer.IndexingScope;

    /// <summary>
    /// Forwarded as IndexAsync on the wrapped indexer with throughEventHub forced to true, so forms
    /// are not indexed on this path.
    /// </summary>
    public Task BufferedIndexAsync(ContentReference contentReference, CancellationToken cancellationToken = default)
    {
        return this._contentIndexer.IndexAsync(contentReference, throughEventHub: true, cancellationToken);
    }

    public Task BufferedIndexAsync(IEnumerable<ContentReference> contentReferences, CancellationToken cancellationToken = default)
    {
        return this._contentIndexer.IndexAsync(contentReferences, throughEventHub: true, cancellationToken);
    }

    /// <summary>
    /// Path-based deletes reach only the wrapped indexer; no form data is removed.
    /// </summary>
    public Task<Response> DeleteAsync(DeleteByPathModel deleteItem)
    {
        return this._contentIndexer.DeleteAsync(deleteItem);
    }

    public Task<Response> DeleteAsync(IEnumerable<DeleteByPathModel> deleteItems, CancellationToken cancellationToken = default)
    {
        return this._contentIndexer.DeleteAsync(deleteItems, cancellationToken);
    }

    /// <summary>
    /// A null content response counts as success, so the outcome then rests on the form deletion
    /// alone; the form delete runs even when the content delete failed. Content Success plus form
    /// Failure yields Failure, and the form error surfaces only when the content response carries
    /// none.
    /// </summary>
    public async Task<Response> DeleteAsync(DeleteItemModel deleteItem)
    {
        var deleteContentResponse = await this._contentIndexer.DeleteAsync(deleteItem) ?? new Response
        {
            Result = Result.Success
        };
        var deleteFormResponse = await this._formIndexer.DeleteDataAsync(deleteItem);

        return new Response
        {
            Result = deleteContentResponse.Result == Result.Success && deleteFormResponse.Result == Result.Success
                ? Result.Success
                : Result.Failure,
            Error = deleteContentResponse.Error ?? deleteFormResponse.Error
        };
    }


    /// <summary>
    /// Batch form of the single-item delete, with the same null handling and merge rule; the token
    /// reaches both deletions.
    /// </summary>
    public async Task<Response> DeleteAsync(IEnumerable<DeleteItemModel> deleteItems, CancellationToken cancellationToken = default)
    {
        var deleteContentResponse = await this._contentIndexer.DeleteAsync(deleteItems, cancellationToken) ?? new Response
        {
            Result = Result.Success
        };
        var deleteFormResponse = await this._formIndexer.DeleteDataAsync(deleteItems, cancellationToken);

        return new Response
        {
            Result = deleteContentResponse.Result == Result.Success && deleteFormResponse.Result == Result.Success
                ? Result.Success
                : Result.Failure,
            Error = deleteContentResponse.Error ?? deleteFormResponse.Error
        };
    }

    /// <summary>
    /// The content step runs first, then FormIndexer indexes the same reference whatever the
    /// content result; throughEventHub affects only the content step.
    /// </summary>
    public async Task<Response> IndexAsync(ContentReference contentReference, bool throughEventHub = true, CancellationToken cancellationToken = default)
    {
        var indexContentResponse = await this._contentIndexer.IndexAsync(contentReference, throughEventHub, cancellationToken) ?? new Response
        {
            Result = Result.Success
        };
        var indexResponse = await this._formIndexer.IndexDataAsync(contentReference, cancellationToken);

        return new Response
        {
            Result = indexContentResponse.Result == Result.Success && indexResponse.Result == Result.Success
                ? Result.Success
                : Result.Failure,
            Error = indexContentResponse.Error ?? indexResponse.Error
        };
    }

    /// <summary>
    /// Unlike the single-reference overload, nothing is merged here: the single form response is
    /// appended after the content responses, so two references yield up to three responses, and a
    /// null form response is left out.
    /// </summary>
    public async Task<IEnumerable<Response>> IndexAsync(IEnumerable<ContentReference> contentReferences, bool throughEventHub = true, CancellationToken cancellationToken = default)
    {
        var indexResponses = await this._contentIndexer.IndexAsync(contentReferences, throughEventHub, cancellationToken) ?? Enumerable.Empty<Response>();
        var indexFormResponses = await this._formIndexer.IndexDataAsync(contentReferences, cancellationToken);

        return indexFormResponses != null ? indexResponses.Append(indexFormResponses) : indexResponses;
    }
}
