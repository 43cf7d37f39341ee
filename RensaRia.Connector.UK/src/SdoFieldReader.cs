/*
 * Looks up a requested set of fields on one SDO record once, keeping each field's COM value
 * object. Read returns them all as a dictionary keyed by catalog field name, and ReadValue reads
 * one by raw name. Dispose releases the value wrappers; if construction fails, the wrappers
 * fetched so far are released first.
 */
namespace RensaRia.Connector.UK;

internal sealed class SdoFieldReader : IDisposable
{
    private readonly List<(SdoFieldDto Field, ISdoFieldValue Value)> _fields = [];

    public SdoFieldReader(SdoReadRowDto request)
    {
        dynamic record = request.Record;
        object fields = record.Fields;
        try
        {
            var sdoFields = (ISdoFields)fields;
            foreach (var field in request.Fields)
            {
                object name = field.Name;
                _fields.Add((field, sdoFields.Item(ref name)));
            }
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            SdoComObject.Release(fields);
        }
    }

    public Dictionary<string, object?> Read() =>
        _fields.ToDictionary(
            field => SdoModelCatalog.FieldName(field.Field.Name),
            field => (object?)UkSage50Adapter.NormalizeNativeValue(field.Field, field.Value.Value),
            StringComparer.Ordinal);

    /// <summary>
    /// Throws if the name matches no requested field, or more than one.
    /// </summary>
    public object ReadValue(string name) => _fields.Single(field => field.Field.Name == name).Value.Value;

    public void Dispose()
    {
        foreach (var (_, value) in _fields)
        {
            SdoComObject.Release(value);
        }

        _fields.Clear();
    }
}
