using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;
using Optimizely.Cms.Forms.ContentGraph;
using Optimizely.Cms.Forms.DependencyInjection;
using Optimizely.ContentGraph.Cms.Core;
using Optimizely.ContentGraph.Cms.Core.Internal;
using Optimizely.ContentGraph.Cms.Models.Internal;
using Optimizely.ContentGraph.Core.Api.Responses;
using Xunit;

namespace BackEnd.Tests;

public class RegistrationAndConnectionTests
{
    public static TheoryData<string, Action<IServiceCollection>> EarlierRegistrations => new()
    {
        { "instance", services => services.AddSingleton<IContentTypeIndexer>(new FailingContentTypeIndexer()) },
        { "factory", services => services.AddScoped<IContentTypeIndexer>(_ => new FailingContentTypeIndexer()) },
        { "type", services => services.AddTransient<IContentTypeIndexer, FailingContentTypeIndexer>() }
    };

    [Theory]
    [MemberData(nameof(EarlierRegistrations))]
    public async Task Register_WrapsEarlierIndexerKeepingItsLifetime(string form, Action<IServiceCollection> register)
    {
        var services = new ServiceCollection();
        register(services);
        var lifetime = services[0].Lifetime;

        services.AddOptimizelyFormsContentGraph();

        var descriptor = Assert.Single(services, d => d.ServiceType == typeof(IContentTypeIndexer));
        Assert.True(lifetime == descriptor.Lifetime, form);
        using var host = new Host(register: register);
        using var scope = host.Provider.CreateScope();
        var response = await scope.ServiceProvider.GetRequiredService<IContentTypeIndexer>().IndexAsync();
        Assert.Equal("content types failed", response.Error!.Message);
        Assert.NotNull(host.Graph.Schema);
    }

    [Fact]
    public void Register_KeepsHostsOwnRegistrationsAndRejectsNull()
    {
        var services = new ServiceCollection();
        var transformer = new FormContainerModelTransformer();
        services.AddSingleton(transformer);

        services.AddOptimizelyFormsContentGraph();

        Assert.Same(transformer, Assert.Single(services, d => d.ServiceType == typeof(FormContainerModelTransformer)).ImplementationInstance);
        Assert.Throws<ArgumentNullException>(() => ((IServiceCollection)null!).AddOptimizelyFormsContentGraph());
    }

    [Fact]
    public async Task PassThrough_ReachesOnlyTheWrappedIndexer()
    {
        using var host = new Host();
        var indexer = host.Get<IContentIndexer>();
        var wrapped = host.Get<ContentIndexer>();

        await indexer.BufferedIndexAsync(new ContentReference(10));
        await indexer.BufferedIndexAsync(new[] { new ContentReference(10, 11) });
        await indexer.DeleteAsync(new DeleteByPathModel());
        await indexer.DeleteAsync(new[] { new DeleteByPathModel(), new DeleteByPathModel() });

        Assert.Same(wrapped.IndexingScope, indexer.IndexingScope);
        Assert.Equal(4, wrapped.Calls.Count);
        Assert.Equal("DeleteByPath x2", wrapped.Calls[3]);
        Assert.Empty(host.Graph.Documents);
    }

    [Fact]
    public async Task Connection_SignsEachRequestWhenSecretIsSet()
    {
        using var host = new Host(options => options.Secret = Convert.ToBase64String("secret"u8));

        var response = await host.Get<IContentIndexer>().IndexAsync(new ContentReference(10));

        Assert.Equal(Result.Success, response.Result);
        Assert.Contains(host.PublishedId, host.Graph.Documents.Keys);
    }

    [Fact]
    public async Task Connection_RefusedRequestBecomesFailureWithStatusAndBody()
    {
        using var host = new Host(options => options.Secret = Convert.ToBase64String("secret"u8), serviceSecret: Convert.ToBase64String("other"u8));

        var response = await host.Get<IContentIndexer>().IndexAsync(new ContentReference(10));

        Assert.Equal(Result.Failure, response.Result);
        Assert.Equal(401, response.Error!.Status);
        Assert.Equal("Unauthorized: wrong key or signature.", response.Error.Message);
        Assert.Empty(host.Graph.Documents);
    }

    [Fact]
    public void Connection_MalformedGatewayAddressFailsConstruction()
    {
        using var host = new Host(options => options.GatewayAddress = "not an address");

        Assert.Throws<ArgumentException>(() => host.Get<OptimizelyFormsClient>());
    }
}
