/*
 * Writes a content type's metadata as {"properties":{"Name":{...},...}}, each property through the
 * converter that the options hold for it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Optimizely.ContentGraph.Cms.Models.Internal;

namespace Optimizely.Cms.Forms.ContentGraph.Converter;

/// <summary>
/// Write-only: it is used to produce the schema JSON sent to the graph service.
/// </summary>
internal class ContentTypeMetadataConverter : JsonConverter<ContentTypeMetadata>
{
    public override ContentTypeMetadata Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => throw new NotSupportedException();

    public override void Write(Utf8JsonWriter writer, ContentTypeMetadata value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteStartObject("properties");
        // An empty list still writes {"properties":{}}, and a repeated name is written twice.
        foreach (var property in value.Properties)
        {
            writer.WritePropertyName(property.Name);
            // The same options are passed on, so the property converter they hold writes the
            // value. Without it, default serialization would also write Name.
            JsonSerializer.Serialize(writer, property, options);
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }
}
