/*
 * Loads a Sage 50 UK SDK model from two embedded JSON resources when the class is first used, then
 * uses it to turn a write command into a checked dictionary of SDK field values. ValidateWrite
 * maps each incoming key back to an SDK field through FieldName, applies the writability and key
 * rules for the operation, and converts each value with ValidateValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.UK;

internal static partial class SdoModelCatalog
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new WireEnumConverter<UkResource>(), new JsonStringEnumConverter<SdoFieldType>() },
    };
    /// <summary>
    /// Static initialisers run in textual order, so Json must stay declared above these fields
    /// because Read uses it while they are initialised.
    /// </summary>
    private static readonly SdoCatalogDto Catalog = Read<SdoCatalogDto>("sage50-uk.catalog.json");
    internal static readonly UkResourceDefinitionDto[] Resources = Read<UkResourceDefinitionDto[]>("sage50-uk.resources.json");

    /// <summary>
    /// Throws InvalidDataException when the resource is absent or deserialises to null, which
    /// surfaces as a TypeInitializationException on first use of the class.
    /// </summary>
    private static T Read<T>(string resource)
    {
        using var stream = typeof(SdoModelCatalog).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException("UK SDK catalog is missing.");
        return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new InvalidDataException("UK SDK catalog is invalid.");
    }

    internal static IReadOnlyList<SdoFieldDto> Fields(int major, string objectName)
    {
        // Versions are keyed by the major number as an invariant-culture string, so an unknown
        // version or object name throws from the dictionary lookup.
        var version = Catalog.Versions[major.ToString(CultureInfo.InvariantCulture)];
        return Catalog.Fields[version.Objects[objectName].Fields ?? throw new InvalidOperationException("No field model available.")];
    }

    internal static string Release(int major) => Catalog.Versions[major.ToString(CultureInfo.InvariantCulture)].Release;

    /// <summary>
    /// Lower-cases the whole name, then upper-cases each character after an underscore and drops
    /// the underscore, so "ACCOUNT_REF" becomes "accountRef".
    /// </summary>
    internal static string FieldName(string name) => Underscore().Replace(
        name.ToLowerInvariant(),
        match => match.Groups[1].Value.ToUpperInvariant());

    private static readonly Regex UnderscorePattern = new("_([a-z0-9])", RegexOptions.CultureInvariant);
    private static Regex Underscore() => UnderscorePattern;

    internal static Dictionary<string, object?> ValidateWrite(SdoWriteValidationDto request)
    {
        if (request.Definition.Writable.Length == 0) throw new InvalidOperationException("This resource is read-only.");
        if (request.Command.Data is not { Count: > 0 } data) throw new ArgumentException("At least one writable field is required.");
        var fields = request.Fields.ToDictionary(field => FieldName(field.Name), StringComparer.Ordinal);
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var item in request.Command.Data)
        {
            // Keys arrive in converted form; an unknown key, a field outside Writable, or a key
            // field on update are all rejected.
            if (!fields.TryGetValue(item.Key, out var field) ||
                !request.Definition.Writable.Contains(field.Name) ||
                (request.Operation == DurableOperation.UkUpdate && request.Definition.Keys.Contains(field.Name)))
            {
                throw new ArgumentException($"Field {item.Key} is not writable in this Sage version.");
            }
            result.Add(field.Name, ValidateValue(field, item.Value));
        }
        // For delete, every key field must be supplied with a non-blank value, and a null value
        // converts to an empty string and fails.
        if (request.Operation == DurableOperation.UkDelete && request.Definition.Keys.Any(key =>
            !result.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture))))
        {
            throw new ArgumentException("A record reference is required.");
        }
        return result;
    }

    private static object? ValidateValue(SdoFieldDto field, JsonElement value)
    {
        // A string is accepted only for String or Char fields, up to field.Length characters and
        // with no NUL; anything else falls through to the number and Bit checks.
        if (field.Type is SdoFieldType.String or SdoFieldType.Char &&
            value.ValueKind == JsonValueKind.String &&
            value.GetString() is { } text &&
            text.Length <= field.Length &&
            !text.Contains('\0'))
        {
            return text;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number))
        {
            // Integer types need an in-range whole number; for Double or Float with DecimalPlaces
            // 2, 12.345 rounds to a different value and fails while 12.34 passes.
            var valid = field.Type switch
            {
                SdoFieldType.TinyInt => number >= 0 && number <= 255 && decimal.Truncate(number) == number,
                SdoFieldType.SmallInt => number >= short.MinValue && number <= short.MaxValue && decimal.Truncate(number) == number,
                SdoFieldType.Integer => number >= int.MinValue && number <= int.MaxValue && decimal.Truncate(number) == number,
                SdoFieldType.Double or SdoFieldType.Float => field.DecimalPlaces is >= 0 and <= 6 ? decimal.Round(number, field.DecimalPlaces) == number : true,
                _ => false,
            };
            // TinyInt and SmallInt values are also returned as int, not byte or short.
            if (valid) return field.Type is SdoFieldType.Integer or SdoFieldType.TinyInt or SdoFieldType.SmallInt ? (int)number : (double)number;
        }
        if (field.Type == SdoFieldType.Bit && value.ValueKind is JsonValueKind.True or JsonValueKind.False) return value.GetBoolean();
        throw new ArgumentException($"Invalid value for {FieldName(field.Name)}.");
    }
}
