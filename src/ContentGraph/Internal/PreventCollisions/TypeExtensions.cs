/*
 * Reflects a CLR type into the graph schema: its public instance properties, and the graph type
 * name of a property's type. Numbers become Int or Float, sequences [T] of their element, nullable
 * types their underlying type, and any other class its own name, which the schema lists as a
 * property type.
 */
using System.Reflection;
using Optimizely.ContentGraph.Cms.Configuration;

namespace Optimizely.Cms.Forms.ContentGraph.Internal.PreventCollisions;

internal static class TypeExtensions
{
    public static void ForEachProperty(this Type type, Action<PropertyInfo> action)
    {
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            action(property);
        }
    }

    public static string GetPropertyDataTypeName(this Type type, QueryOptions options)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.String:
                return "String";
            case TypeCode.Boolean:
                return "Boolean";
            case TypeCode.DateTime:
                return "DateTime";
            case >= TypeCode.SByte and <= TypeCode.UInt64:
                return "Int";
            case TypeCode.Single or TypeCode.Double or TypeCode.Decimal:
                return "Float";
        }

        var elementType = type.IsArray
            ? type.GetElementType()
            : type.GetInterfaces().Append(type)
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                ?.GetGenericArguments()[0];

        return elementType is null ? type.Name : $"[{elementType.GetPropertyDataTypeName(options)}]";
    }
}
