/*
 * Stand-in for the graph service, a server that can't be had here: a small HTTP service on the
 * address it is given (from a setting; 127.0.0.1 in the example and the tests). It checks the
 * "epi-single" key, or the HMAC signature once it has a secret (401 otherwise), takes the schema at POST
 * api/content/v3/types and NDJSON bulk lines at POST api/content/v2/data, answers a journal id and
 * holds what it was sent, readable through Schema and Documents.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using EPiServer.Turnstile.Contracts.Hmac;

namespace GraphServiceStandIn;

/// <summary>A stored document: its index line's routing and version, its body and its slot.</summary>
public record GraphDocument(string? Language, string? Version, string Body, bool NewSlot);

public sealed class GraphService : IDisposable
{
    private static readonly HashSet<string> Scalars = new() { "String", "Int", "Float", "Boolean", "DateTime", "JSON" };

    private readonly HttpListener _listener = new();
    private readonly string _appKey;
    private readonly Sha256HmacAlgorithm? _algorithm;
    private readonly Dictionary<string, GraphDocument> _documents = new();

    /// <param name="address">Prefix to listen on, such as http://127.0.0.1:8765/.</param>
    /// <param name="secret">Base64 secret: requests must then be HMAC-signed; null takes the key alone.</param>
    public GraphService(string address, string appKey, string? secret)
    {
        _appKey = appKey;
        _algorithm = string.IsNullOrEmpty(secret) ? null : new Sha256HmacAlgorithm(Convert.FromBase64String(secret));
        _listener.Prefixes.Add(address);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string? Schema { get; private set; }

    public IReadOnlyDictionary<string, GraphDocument> Documents
    {
        get { lock (_documents) { return new Dictionary<string, GraphDocument>(_documents); } }
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var (status, answer) = Handle(context.Request);
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, string) Handle(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var body = reader.ReadToEnd();
        var path = request.Url!.AbsolutePath;
        if (!IsAuthorized(request.Headers["Authorization"], request.HttpMethod, request.Url.PathAndQuery, body))
        {
            return (401, "Unauthorized: wrong key or signature.");
        }

        try
        {
            if (request.HttpMethod == "POST" && path.EndsWith("/api/content/v3/types", StringComparison.Ordinal))
            {
                CheckSchema(body);
                Schema = body;
            }
            else if (request.HttpMethod == "POST" && path.EndsWith("/api/content/v2/data", StringComparison.Ordinal))
            {
                ApplyBulk(body, request.Headers["cg-deploy-new"] == "true");
            }
            else
            {
                return (404, $"No endpoint {request.HttpMethod} {path}.");
            }
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return (400, e.Message);
        }

        return (200, JsonSerializer.Serialize(new { journalId = Guid.NewGuid().ToString("N") }));
    }

    private bool IsAuthorized(string? authorization, string method, string pathAndQuery, string body)
    {
        if (_algorithm == null)
        {
            return authorization == "epi-single " + _appKey;
        }

        var parts = authorization?.StartsWith("epi-hmac ", StringComparison.Ordinal) == true
            ? authorization["epi-hmac ".Length..].Split(':')
            : Array.Empty<string>();
        return parts.Length == 3 && parts[0] == _appKey &&
               parts[2] == DefaultHmacDeclarationFactory.Sign(_algorithm, _appKey, method, pathAndQuery, parts[1], Encoding.UTF8.GetBytes(body));
    }

    /// <summary>Every property type must be a scalar, JSON, a propertyTypes name or [...] of one.</summary>
    private static void CheckSchema(string body)
    {
        using var schema = JsonDocument.Parse(body);
        var root = schema.RootElement;
        if (root.GetProperty("languages").EnumerateArray().Any(l => l.ValueKind != JsonValueKind.String))
        {
            throw new FormatException("languages must be strings.");
        }

        var known = new HashSet<string>(Scalars);
        known.UnionWith(root.GetProperty("propertyTypes").EnumerateObject().Select(t => t.Name));
        foreach (var type in root.GetProperty("propertyTypes").EnumerateObject().Concat(root.GetProperty("contentTypes").EnumerateObject()))
        {
            foreach (var property in type.Value.GetProperty("properties").EnumerateObject())
            {
                var name = property.Value.GetProperty("type").GetString() ?? string.Empty;
                if (!known.Contains(name.StartsWith('[') && name.EndsWith(']') ? name[1..^1] : name))
                {
                    throw new FormatException($"{type.Name}.{property.Name}: unknown type '{name}'.");
                }
            }
        }
    }

    /// <summary>An index line takes the next line as its document; a delete line removes one.</summary>
    private void ApplyBulk(string body, bool newSlot)
    {
        var lines = body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var changes = new List<Action>();
        for (var i = 0; i < lines.Length; i++)
        {
            using var line = JsonDocument.Parse(lines[i]);
            var operation = line.RootElement.EnumerateObject().Single();
            var id = operation.Value.GetProperty("_id").GetString() ?? throw new FormatException("_id is null.");
            if (operation.Name == "index")
            {
                if (++i == lines.Length || JsonSerializer.Deserialize<JsonElement>(lines[i]).ValueKind != JsonValueKind.Object)
                {
                    throw new FormatException($"Index line for {id} has no document.");
                }
                var document = new GraphDocument(Text(operation.Value, "language_routing"), Text(operation.Value, "version"), lines[i], newSlot);
                changes.Add(() => _documents[id] = document);
            }
            else if (operation.Name == "delete")
            {
                changes.Add(() => _documents.Remove(id));
            }
            else
            {
                throw new FormatException($"Unknown operation '{operation.Name}'.");
            }
        }

        lock (_documents)
        {
            changes.ForEach(change => change());
        }
    }

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) ? value.GetString() : null;
}
