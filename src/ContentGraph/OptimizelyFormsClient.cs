/*
 * Sends form schema and form data to the graph service over HTTP. The constructor wraps one
 * HttpClient in a handler chain, with HMAC signing when a secret is set, then exception and policy
 * handlers, and gives it a base address, user agent, key header and timeout. Schema JSON and
 * newline-delimited data are posted to separate endpoints. Before each request the smooth deploy
 * job state is checked, and the request is marked for the new slot while one is active.
 * Non-success status codes become Failure responses rather than exceptions.
 */
using System.Net.Http.Json;
using System.Text;
using EPiServer.Turnstile.Contracts.Hmac;
using Optimizely.ContentGraph.Cms.Configuration;
using Optimizely.ContentGraph.Cms.NetCore.Core.Internal;
using Optimizely.ContentGraph.Core;
using Optimizely.ContentGraph.Core.Api.Models;
using Optimizely.ContentGraph.Core.Api.Responses;
using Optimizely.ContentGraph.Core.Connection;

namespace Optimizely.Cms.Forms.ContentGraph;

internal class OptimizelyFormsClient
{
    /// <summary>
    /// Applied as HttpClient.Timeout, so a request that runs past this limit is cancelled and
    /// SendAsync throws a TaskCanceledException.
    /// </summary>
    private const int TimeoutInSecs = 150;

    /// <summary>
    /// User-Agent string for the client.
    /// </summary>
    private static string USER_AGENT =>
        $"EPiServer-Find-NET-API/{typeof(IClient).Assembly.GetName().Version}";

    // Header that determines the slot where content is synchronized.
    private const string UseNewSlotHeader = "cg-deploy-new";

    /// <summary>
    /// Read on every request, so a change of slot takes effect without recreating the client.
    /// </summary>
    private readonly ISmoothDeployJobStore _smoothDeployJobStore;

    /// <summary>
    /// Gets the http client; virtual in order to be able to mock in unit tests.
    /// </summary>
    internal virtual HttpClient HttpClient { get; }

    /// <summary>
    /// Constructs the client with the given options.
    /// </summary>
    /// <param name="options">The query options.</param>
    public OptimizelyFormsClient(QueryOptions options, ISmoothDeployJobStore smoothDeployJobStore)
    {
        ArgumentNullException.ThrowIfNull(options, nameof(options));
        _smoothDeployJobStore = smoothDeployJobStore;

        var delegatingHandlers = new List<DelegatingHandler>();

        // Signing is added only for a non-blank secret, which must be Base64; otherwise
        // Convert.FromBase64String throws a FormatException and construction fails.
        if (!string.IsNullOrWhiteSpace(options.Secret))
        {
            delegatingHandlers.Add(
                new HmacMessageHandler(
                    new DefaultHmacDeclarationFactory(
                        new Sha256HmacAlgorithm(Convert.FromBase64String(options.Secret)),
                        options.AppKey)));
        }

        delegatingHandlers.Add(new ServiceExceptionHandler());
        delegatingHandlers.Add(new PolicyHandler());
        // Each call of the factory lambda returns a new array holding the same handler instances,
        // in list order.
        var delegatingHandlerFactory = new DelegatingHandlerFactory(() => delegatingHandlers.ToArray());

        // The gateway address passes through SafeUrl first, so a malformed address fails
        // construction with an ArgumentException.
        HttpClient = CreateHttpClient(
            SafeUrl(options.GatewayAddress), options.AppKey, delegatingHandlerFactory);
    }

    private static HttpClient CreateHttpClient(
        string baseAddress, string key,
        DelegatingHandlerFactory delegatingHandlerFactory)
    {
        var httpClient = new HttpClient(
            delegatingHandlerFactory.Create(new HttpClientHandler()))
        {
            BaseAddress = new Uri(baseAddress)
        };

        httpClient.DefaultRequestHeaders.Add("User-Agent", USER_AGENT);
        // The AppKey goes on every request in the Authorization header under the epi-single
        // scheme.
        httpClient.DefaultRequestHeaders.Add("Authorization", "epi-single " + key);
        httpClient.Timeout = TimeSpan.FromSeconds(TimeoutInSecs);

        return httpClient;
    }

    /// <summary>
    /// Returns the absolute form of the address, so a host-only address gains a trailing slash. A
    /// null argument throws ArgumentNullException, while a relative or malformed address surfaces
    /// as an ArgumentException carrying the parse error's message.
    /// </summary>
    internal static string SafeUrl(string url)
    {
        ArgumentNullException.ThrowIfNull(url, nameof(url));
        try
        {
            var uri = new Uri(url);
            return uri.AbsoluteUri;
        }
        catch (Exception ex)
        {
            throw new ArgumentException(ex.Message, ex);
        }
    }

    public async Task<Response> SyncPartialContentTypeAsync(string contentTypes, CancellationToken cancellationToken = default)
    {
        // A null or empty payload throws before any request is built.
        if (string.IsNullOrEmpty(contentTypes))
        {
            throw new ArgumentException(null, nameof(contentTypes));
        }

        var httpContent = new StringContent(contentTypes, Encoding.UTF8, "application/json");
        var request = new HttpRequestMessage(HttpMethod.Post, "api/content/v3/types") { Content = httpContent };

        if (_smoothDeployJobStore.LoadJobState().HasActiveSlot)
        {
            request.Headers.Add(UseNewSlotHeader, "true");
        }

        var httpResponse = await HttpClient.SendAsync(request, cancellationToken);

        // The status code alone decides the result, and the body is read only on failure; an empty
        // failure body leaves Error null.
        var response = new Response { Result = Result.Success };
        if (!httpResponse.IsSuccessStatusCode)
        {
            response.Result = Result.Failure;
            var result = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            if (!string.IsNullOrEmpty(result))
            {
                response.Error = new ResponseError
                {
                    Message = "Error when syncing partial content types: " + result
                };
            }
        }

        return response;
    }
    public async Task<ValueResponse<StreamResponse>> SyncContentDataAsync(
        string contentData, CancellationToken cancellationToken = default)
    {
        // Blank data short-circuits to Success with an empty StreamResponse, and no request is
        // sent.
        if (string.IsNullOrWhiteSpace(contentData))
        {
            return new ValueResponse<StreamResponse>
            {
                Result = Result.Success,
                Value = new StreamResponse()
            };
        }

        // The data goes as application/x-ndjson to the v2 data endpoint, while schema goes as JSON
        // to the v3 types endpoint.
        var httpContent = new StringContent(contentData, Encoding.UTF8, "application/x-ndjson");
        var request = new HttpRequestMessage(HttpMethod.Post, "api/content/v2/data") { Content = httpContent };

        if (_smoothDeployJobStore.LoadJobState().HasActiveSlot)
        {
            request.Headers.Add(UseNewSlotHeader, "true");
        }

        var responseMessage = await HttpClient.SendAsync(request, cancellationToken);
        var result = responseMessage.IsSuccessStatusCode ? Result.Success : Result.Failure;
        // On success the body is parsed as StreamResponse, falling back to an empty one when it
        // parses to null; on failure Value is empty and Error carries the numeric status and the
        // raw body.
        var response = new ValueResponse<StreamResponse>
        {
            Result = result,
            Value = result == Result.Success ? await responseMessage.Content.ReadFromJsonAsync<StreamResponse>(cancellationToken: cancellationToken) ?? new StreamResponse() : new StreamResponse(),
            Error = result != Result.Success
                ? new ResponseError
                {
                    Status = (int)responseMessage.StatusCode,
                    Message = await responseMessage.Content.ReadAsStringAsync(cancellationToken)
                }
                : null
        };

        return response;
    }
}
