/*
 * Builds the two kinds of JSON that the graph needs for forms: a schema document that describes
 * the form element and form container types, and one data document per form version. The schema
 * path reflects over each type's properties into metadata and serializes each entry separately. It
 * then assembles an envelope by hand, with the languages, the FormElement entry under
 * propertyTypes and the FormContainer entry under contentTypes. The data path loads a form version
 * from the repository and resolves its content reference to read its security descriptor. It wraps
 * the result in a sync model, which the transformer converts to JSON inside a fresh async-local
 * indexing scope.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.Web;
using Microsoft.Extensions.Options;
using Optimizely.ContentGraph.Cms.Configuration;
using Optimizely.ContentGraph.Cms.Core.Internal;
using Optimizely.ContentGraph.Cms.Models.Internal;
using Optimizely.Cms.Forms.ContentGraph.Converter;
using Optimizely.Cms.Forms.ContentGraph.Internal;
using Optimizely.Cms.Forms.ContentGraph.Internal.PreventCollisions;
using Optimizely.Cms.Forms.Core;
using Optimizely.Cms.Forms.Core.Model;

namespace Optimizely.Cms.Forms.ContentGraph;

internal class FormSerializer
{
    private readonly ILanguagesResolver _languagesResolver;
    private readonly IFormRepository _formRepository;
    private readonly IContentSecurityRepository _contentSecurityRepository;
    private readonly IPermanentLinkMapper _permanentLinkMapper;
    private readonly FormContainerModelTransformer _containerModelTransformer;
    private readonly QueryOptions _queryOptions;


    private static readonly JsonSerializerOptions ContentTypesJsonSerializerOptions = new JsonSerializerOptions
    {
        Converters = { new ContentTypesJsonConverter<string, string>() },
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Used on each ContentTypeMetadata value in GetContentTypesJson, where the two converters
    /// shape the type and its per-property entries.
    /// </summary>
    private static readonly JsonSerializerOptions ContentTypeMetadataSerializerOptions = new JsonSerializerOptions
    {
        Converters = { new ContentTypePropertyMetadataConverter(), new ContentTypeMetadataConverter() },
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Holds one scope per async flow, so serializations running concurrently on different flows
    /// each hand the transformer their own scope.
    /// </summary>
    private static readonly AsyncLocal<FormIndexingScope> IndexingScope = new();

    public FormSerializer(
        ILanguagesResolver languagesResolver,
        IFormRepository formRepository,
        IContentSecurityRepository contentSecurityRepository,
        IPermanentLinkMapper permanentLinkMapper,
        FormContainerModelTransformer containerModelTransformer,
        IOptions<QueryOptions> options)
    {
        this._languagesResolver = languagesResolver;
        this._formRepository = formRepository;
        this._contentSecurityRepository = contentSecurityRepository;
        this._permanentLinkMapper = permanentLinkMapper;
        this._containerModelTransformer = containerModelTransformer;
        this._queryOptions = options.Value;
    }

    /// <summary>
    /// Languages are joined inside one pair of quotes, so "en" and "sv" become ["en","sv"]; names
    /// are written without JSON escaping.
    /// </summary>
    public string CreateJsonFormContentTypes()
    {
        var contentTypeResult = this.CreateJsonListForFormTypes();
        var contentTypes = this.GetContentTypesJson(contentTypeResult.ContentTypes).ToArray();

        var builder = new StringBuilder();
        builder.Append("{\"languages\":[\"");
        builder.Append(string.Join("\",\"", contentTypeResult.Languages));
        builder.Append("\"],\"propertyTypes\":{");
        // Each pair is serialized with ContentTypesJsonConverter, and the results are comma-joined
        // inside the braces; the key filter routes the FormElement metadata here and the
        // FormContainer metadata below.
        builder.Append(
            string.Join(
                ",",
                contentTypes.Where(o => o.Key == nameof(FormElement)).Select(
                    o => JsonSerializer.Serialize(o, typeof(KeyValuePair<string, string>), ContentTypesJsonSerializerOptions))));
        builder.Append("},\"contentTypes\":{");
        builder.Append(
            string.Join(
                ",",
                contentTypes.Where(o => o.Key == nameof(FormContainer)).Select(
                    o => JsonSerializer.Serialize(o, typeof(KeyValuePair<string, string>), ContentTypesJsonSerializerOptions))));
        builder.Append("}}");

        return builder.ToString();
    }

    /// <summary>
    /// Serializes each metadata object to its own JSON string, still keyed by type name, so the
    /// caller can filter by key before joining.
    /// </summary>
    private IDictionary<string, string> GetContentTypesJson(
        IDictionary<string, ContentTypeMetadata> contentTypes)
    {
        return contentTypes.ToDictionary(
            m => m.Key,
            m => JsonSerializer.Serialize(m.Value, ContentTypeMetadataSerializerOptions));
    }

    public async Task<string> CreateJsonFormContainerData(
        Guid contentGuid,
        string language,
        string version,
        string status,
        DateTime? publishDate,
        DateTime? stopDate,
        CancellationToken cancellationToken = default)
    {
        // An empty GUID returns an empty string without touching the repository or the security
        // descriptor.
        if (contentGuid == Guid.Empty)
        {
            return string.Empty;
        }

        // The GUID is passed to the repository in its 32-digit "N" form, without hyphens.
        var formContainerModel = await _formRepository.GetAsync(contentGuid.ToString("N"), language, version, cancellationToken);

        // The null-conditional yields a null reference when the mapper finds no link for the GUID.
        var contentReference = _permanentLinkMapper.Find(contentGuid)?.ContentReference;
        var securityDescriptor = _contentSecurityRepository.Get(contentReference);
        // Only entries whose access includes Read are kept, split by entity type into role names
        // and user names; a null status becomes empty, and Changed is stamped with the UTC time
        // of serialization.
        FormContainerSyncModel syncModel = new(formContainerModel)
        {
            Status = status ?? string.Empty,
            RolesWithReadAccess = securityDescriptor.Entries.Where(x =>
                x.EntityType == SecurityEntityType.Role && x.Access.HasFlag(AccessLevel.Read)).Select(x => x.Name).ToList(),
            UsersWithReadAccess = securityDescriptor.Entries.Where(x =>
                x.EntityType == SecurityEntityType.User && x.Access.HasFlag(AccessLevel.Read)).Select(x => x.Name).ToList(),
            Changed = DateTime.UtcNow,
            StartPublish = publishDate,
            StopPublish = stopDate
        };

        // Each call stores a new FormIndexingScope(true) in the async-local slot and passes that
        // same instance to the transformer; the using disposes it once the JSON string has been
        // produced.
        using (CreateIndexingScope())
        {
            return _containerModelTransformer.TransformAndConvertToJson(IndexingScope.Value, syncModel);
        }
    }


    /// <summary>
    /// The two entries are keyed by nameof of each type, which is exactly what
    /// CreateJsonFormContentTypes filters on.
    /// </summary>
    public ContentTypeSerializeResult CreateJsonListForFormTypes()
    {
        return new ContentTypeSerializeResult
        {
            Languages = this._languagesResolver.GetUsedLanguages(),
            ContentTypes =
            {
                {
                    nameof(FormElement),
                    this.CreateFormElementTypeMetadata()
                },
                {
                    nameof(FormContainer),
                    this.CreateFormContainerTypeMetadata()
                }
            }
        };
    }

    private ContentTypeMetadata CreateFormContainerTypeMetadata()
    {
        var metadata = new ContentTypeMetadata();

        // Every property becomes one metadata property: any type implementing IDictionary is typed
        // "JSON", and every other type gets the name that GetPropertyDataTypeName derives under
        // the query options; a Dictionary<string,string> property, for example, maps to "JSON".
        typeof(FormContainer).ForEachProperty(property =>
        {
            ContentTypePropertyMetadata propertyMetadata = new(property.Name)
            {
                Type = typeof(IDictionary).IsAssignableFrom(property.PropertyType)
                    ? "JSON"
                    : property.PropertyType.GetPropertyDataTypeName(_queryOptions)
            };
            metadata.Properties.Add(propertyMetadata);
        });

        return metadata;
    }


    private ContentTypeMetadata CreateFormElementTypeMetadata()
    {
        var metadata = new ContentTypeMetadata();

        // Applies the same mapping as the container metadata to FormElement's properties; the
        // result ends up under propertyTypes in the schema envelope.
        typeof(FormElement).ForEachProperty(property =>
        {
            ContentTypePropertyMetadata propertyMetadata = new(property.Name)
            {
                Type = typeof(IDictionary).IsAssignableFrom(property.PropertyType)
                    ? "JSON"
                    : property.PropertyType.GetPropertyDataTypeName(_queryOptions)
            };
            metadata.Properties.Add(propertyMetadata);
        });

        return metadata;
    }

    /// <summary>
    /// Overwrites any earlier scope on the current flow and returns the same instance, so the
    /// caller's using disposes exactly what the transformer receives.
    /// </summary>
    private FormIndexingScope CreateIndexingScope()
    {
        IndexingScope.Value = new FormIndexingScope(true);
        return IndexingScope.Value;
    }
}
