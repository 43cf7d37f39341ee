/*
 * Maps enum members to fixed wire texts read by reflection from their [WireValue] attributes, for
 * JSON and for direct lookup through Name and TryParse. Both maps are built once per enum type. A
 * member without the attribute has no text. Two members sharing a text, or sharing an underlying
 * value, make the type initializer throw.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RensaRia.Connector.Common;

/// <summary>The text an enum field has on the wire.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class WireValueAttribute(string value) : Attribute
{
    public string Value { get; } = value;
}

/// <summary>
/// Reads and writes an enum by its [WireValue] text. Texts match ordinally; an unknown text or a
/// non-string token throws JsonException.
/// </summary>
public sealed class WireEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    /// <summary>
    /// Enum members are public static fields, so this finds exactly the declared members that carry
    /// the attribute.
    /// </summary>
    private static readonly Dictionary<T, string> Names = typeof(T)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(field => field.GetCustomAttribute<WireValueAttribute>() is not null)
        .ToDictionary(field => (T)field.GetValue(null)!, field => field.GetCustomAttribute<WireValueAttribute>()!.Value);

    private static readonly Dictionary<string, T> Values =
        Names.ToDictionary(pair => pair.Value, pair => pair.Key, StringComparer.Ordinal);

    /// <summary>
    /// Throws ArgumentOutOfRangeException for a member with no wire text; Write throws
    /// JsonException for the same case.
    /// </summary>
    public static string Name(T value) => Names.TryGetValue(value, out var name)
        ? name
        : throw new ArgumentOutOfRangeException(nameof(value), value, $"{typeof(T).Name} value has no wire text.");

    public static bool TryParse(string? text, out T value)
    {
        value = default;
        // A null text returns false instead of throwing. The match is case-sensitive, so a text
        // that differs only in case counts as unknown.
        return text is not null && Values.TryGetValue(text, out value);
    }

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"{typeof(T).Name} must be a string.");
        }

        return TryParse(reader.GetString(), out var value)
            ? value
            : throw new JsonException($"Unknown {typeof(T).Name} value.");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        if (!Names.TryGetValue(value, out var name))
        {
            throw new JsonException($"{typeof(T).Name} value has no wire text.");
        }

        writer.WriteStringValue(name);
    }
}
