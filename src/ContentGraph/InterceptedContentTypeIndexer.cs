/*
 * Decorates the content type indexer so that pushing the content type schema also pushes the form
 * schema through FormIndexer's partial sync. Both steps always run, in that order. The result is
 * Success only when both succeed, and the content type error takes precedence.
 */
using Optimizely.ContentGraph.Cms.Core.Internal;
using Optimizely.ContentGraph.Core.Api.Responses;

namespace Optimizely.Cms.Forms.ContentGraph;

internal class InterceptedContentTypeIndexer : IContentTypeIndexer
{
    private readonly FormIndexer _formIndexer;
    private readonly IContentTypeIndexer _contentTypeIndexer;

    public InterceptedContentTypeIndexer(FormIndexer formIndexer, IContentTypeIndexer contentTypeIndexer)
    {
        this._formIndexer = formIndexer;
        this._contentTypeIndexer = contentTypeIndexer;
    }

    public async Task<Response> IndexAsync(CancellationToken cancellationToken = default)
    {
        var contentTypeResponse = await this._contentTypeIndexer.IndexAsync(cancellationToken);
        var formResponse = await this._formIndexer.PartialIndexSchemaAsync(cancellationToken);

        return new Response
        {
            Result = contentTypeResponse.Result == Result.Success && formResponse.Result == Result.Success
                ? Result.Success
                : Result.Failure,
            Error = contentTypeResponse.Error ?? formResponse.Error
        };
    }
}
