using System.Text.Json;
using EPiServer.Core;
using Optimizely.Cms.Forms.ContentGraph;
using Optimizely.ContentGraph.Cms.Core;
using Optimizely.ContentGraph.Cms.Models.Internal;
using Optimizely.ContentGraph.Cms.NetCore.Core.Internal;
using Optimizely.ContentGraph.Core.Api.Responses;
using Xunit;

namespace BackEnd.Tests;

public class IndexAndDeleteTests
{
    [Fact]
    public async Task Index_PutsPublishedAndDraftFormsUnderTheirIds()
    {
        using var host = new Host();

        var responses = (await host.Get<IContentIndexer>().IndexAsync(new[] { new ContentReference(10), new ContentReference(10, 11), new ContentReference(20) })).ToList();

        Assert.Equal(2, responses.Count);
        Assert.All(responses, r => Assert.Equal(Result.Success, r.Result));
        Assert.IsType<ValueResponse<StreamResponse>>(responses[1]);
        Assert.Equal(new[] { host.DraftId, host.PublishedId }, host.Graph.Documents.Keys.Order());
        var stored = host.Graph.Documents[host.PublishedId];
        Assert.Equal("en", stored.Language);
        Assert.Null(stored.Version);
        var document = JsonDocument.Parse(stored.Body).RootElement;
        Assert.Equal(host.FormGuid.ToString("N"), document.GetProperty("Key").GetString());
        Assert.Equal("en", document.GetProperty("Locale").GetString());
        Assert.Equal("Contact", document.GetProperty("Properties").GetProperty("Title").GetString());
        Assert.Equal("email", document.GetProperty("FormElements")[0].GetProperty("Key").GetString());
        Assert.Equal("Published", document.GetProperty("Status").GetString());
        Assert.Equal("[\"FormContainer\"]", document.GetProperty("ContentType").GetRawText());
        Assert.Equal("[\"Everyone\"]", document.GetProperty("RolesWithReadAccess").GetRawText());
        Assert.Equal("[\"alice\"]", document.GetProperty("UsersWithReadAccess").GetRawText());
        Assert.Equal(JsonValueKind.String, document.GetProperty("Changed").ValueKind);
        Assert.Equal("Draft", JsonDocument.Parse(host.Graph.Documents[host.DraftId].Body).RootElement.GetProperty("Properties").GetProperty("Title").GetString());
    }

    [Fact]
    public async Task Index_SendsNothingForContentThatIsNotAForm()
    {
        using var host = new Host();

        var response = await host.Get<IContentIndexer>().IndexAsync(new ContentReference(20));

        Assert.Equal(Result.Success, response.Result);
        Assert.Empty(host.Graph.Documents);
    }

    [Fact]
    public async Task Index_WithActiveSmoothDeploySlot_MarksLineAndRequestForNewSlot()
    {
        using var host = new Host();
        host.Get<SmoothDeployJobStore>().HasActiveSlot = true;

        await host.Get<IContentIndexer>().IndexAsync(new ContentReference(10));

        var stored = host.Graph.Documents[host.PublishedId];
        Assert.Equal("new", stored.Version);
        Assert.True(stored.NewSlot);
    }

    [Fact]
    public async Task Index_OverMaxBulkSize_SendsNothingAndAnswersError()
    {
        using var host = new Host(options => options.MaxBulkDocumentSizeBytes = 100);

        var response = await host.Get<IContentIndexer>().IndexAsync(new[] { new ContentReference(10) });

        Assert.Equal(Result.Error, response.Last().Result);
        Assert.Empty(host.Graph.Documents);
    }

    [Fact]
    public async Task Delete_RemovesFormVersionAndKeepsLivePublishedForm()
    {
        using var host = new Host();
        var indexer = host.Get<IContentIndexer>();
        await indexer.IndexAsync(new[] { new ContentReference(10), new ContentReference(10, 11) });

        var response = await indexer.DeleteAsync(new[]
        {
            new DeleteItemModel { ContentGuid = host.FormGuid, WorkID = 11, Language = "en", Status = VersionStatus.CheckedOut },
            new DeleteItemModel { ContentGuid = host.FormGuid, WorkID = 0, Language = "en", Status = VersionStatus.Published }
        });

        Assert.Equal(Result.Success, response.Result);
        Assert.Equal(new[] { host.PublishedId }, host.Graph.Documents.Keys);
    }

    [Fact]
    public async Task Delete_SendsOnlyVersionsAndDeletedForms()
    {
        using var host = new Host();
        await host.Get<IContentIndexer>().IndexAsync(new ContentReference(10));
        var formIndexer = host.Get<FormIndexer>();
        var live = new DeleteItemModel { ContentGuid = host.FormGuid, Language = "en", Status = VersionStatus.Published };
        var unknown = new DeleteItemModel { ContentGuid = Guid.NewGuid(), WorkID = 3, Language = "en" };

        var notSent = await formIndexer.DeleteDataAsync(new[] { live, unknown });
        host.Published.IsDeleted = true;
        var sent = await formIndexer.DeleteDataAsync(new[] { live, unknown });

        Assert.Equal((Result.Success, 0), (notSent.Result, notSent.SentItemsCount));
        Assert.Equal((Result.Success, 1), (sent.Result, sent.SentItemsCount));
        Assert.Empty(host.Graph.Documents);
    }

    [Fact]
    public async Task Delete_WithSynchronizationDisabled_AnswersHandlerUnavailable()
    {
        using var host = new Host(options => options.SynchronizationEnabled = false);
        var item = new DeleteItemModel { ContentGuid = host.FormGuid, WorkID = 11, Language = "en", Status = VersionStatus.CheckedOut };

        var formResponse = await host.Get<FormIndexer>().DeleteDataAsync(item);
        var response = await host.Get<IContentIndexer>().DeleteAsync(item);

        Assert.Equal((Result.HandlerUnavailable, 405), (formResponse.Result, formResponse.Error!.Status));
        Assert.Equal((Result.Failure, 405), (response.Result, response.Error!.Status));
    }
}
