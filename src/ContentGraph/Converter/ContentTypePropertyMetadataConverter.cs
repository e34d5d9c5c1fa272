/*
 * Writes one property of a content type as {"type":"String"}; its name is the key that the
 * content type's converter writes before it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Optimizely.ContentGraph.Cms.Models.Internal;

namespace Optimizely.Cms.Forms.ContentGraph.Converter;

internal class ContentTypePropertyMetadataConverter : JsonConverter<ContentTypePropertyMetadata>
{
    public override ContentTypePropertyMetadata Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => throw new NotSupportedException();

    public override void Write(Utf8JsonWriter writer, ContentTypePropertyMetadata value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("type", value.Type);
        writer.WriteEndObject();
    }
}
