/*
 * Writes one schema entry as "key":value, where the value is JSON text serialized beforehand and
 * placed as it is, so that the schema envelope can join several entries inside its braces.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Optimizely.Cms.Forms.ContentGraph.Converter;

internal class ContentTypesJsonConverter<TKey, TValue> : JsonConverter<KeyValuePair<TKey, TValue>>
{
    public override KeyValuePair<TKey, TValue> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => throw new NotSupportedException();

    public override void Write(Utf8JsonWriter writer, KeyValuePair<TKey, TValue> value, JsonSerializerOptions options)
    {
        writer.WriteRawValue($"{JsonSerializer.Serialize(value.Key?.ToString(), options)}:{value.Value}", skipInputValidation: true);
    }
}
