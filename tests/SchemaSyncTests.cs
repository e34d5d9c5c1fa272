using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Optimizely.Cms.Forms.ContentGraph.Internal.PreventCollisions;
using Optimizely.Cms.Forms.Core.Model;
using Optimizely.ContentGraph.Cms.Configuration;
using Optimizely.ContentGraph.Cms.Core.Internal;
using Optimizely.ContentGraph.Core.Api.Responses;
using Xunit;

namespace BackEnd.Tests;

public class SchemaSyncTests
{
    [Fact]
    public async Task SchemaSync_RunsWrappedIndexerThenPostsFormSchema()
    {
        using var host = new Host();

        var response = await host.Get<IContentTypeIndexer>().IndexAsync();

        Assert.Equal(Result.Success, response.Result);
        Assert.Equal(1, host.Get<ContentTypeIndexer>().Calls);
        using var schema = JsonDocument.Parse(host.Graph.Schema!);
        var root = schema.RootElement;
        Assert.Equal(new[] { "en", "sv" }, root.GetProperty("languages").EnumerateArray().Select(l => l.GetString()));
        var element = root.GetProperty("propertyTypes").GetProperty("FormElement").GetProperty("properties");
        Assert.Equal("Int", element.GetProperty("SortOrder").GetProperty("type").GetString());
        var container = root.GetProperty("contentTypes").GetProperty("FormContainer").GetProperty("properties");
        Assert.Equal(
            new[] { "Key:String", "Locale:String", "Properties:JSON", "Localizations:JSON", "FormElements:[FormElement]" },
            container.EnumerateObject().Select(p => $"{p.Name}:{p.Value.GetProperty("type").GetString()}"));
    }

    [Theory]
    [InlineData(typeof(string), "String")]
    [InlineData(typeof(long?), "Int")]
    [InlineData(typeof(decimal), "Float")]
    [InlineData(typeof(bool), "Boolean")]
    [InlineData(typeof(DateTime?), "DateTime")]
    [InlineData(typeof(IEnumerable<FormElement>), "[FormElement]")]
    [InlineData(typeof(List<int>), "[Int]")]
    [InlineData(typeof(double[]), "[Float]")]
    [InlineData(typeof(FormElement), "FormElement")]
    public void GetPropertyDataTypeName_MapsClrTypesToGraphTypes(Type type, string expected)
    {
        Assert.Equal(expected, type.GetPropertyDataTypeName(new QueryOptions()));
    }

    [Fact]
    public async Task SchemaSync_FailsWhenEitherStepFails()
    {
        using (var host = new Host(options => options.AppKey = "wrong-key", services => services.AddSingleton<IContentTypeIndexer, FailingContentTypeIndexer>()))
        {
            var response = await host.Get<IContentTypeIndexer>().IndexAsync();

            Assert.Equal(Result.Failure, response.Result);
            Assert.Equal("content types failed", response.Error!.Message);
        }

        using (var host = new Host(options => options.AppKey = "wrong-key"))
        {
            var response = await host.Get<IContentTypeIndexer>().IndexAsync();

            Assert.Equal(Result.Failure, response.Result);
            Assert.StartsWith("Error when syncing partial content types: Unauthorized", response.Error!.Message);
            Assert.Null(host.Graph.Schema);
        }
    }
}

internal sealed class FailingContentTypeIndexer : IContentTypeIndexer
{
    public Task<Response> IndexAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new Response { Result = Result.Failure, Error = new ResponseError { Message = "content types failed" } });
}
