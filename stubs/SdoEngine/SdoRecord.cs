// Stands in for the UK data-objects engine's record objects and their field collections. Each
// object is a file OBJECTNAME.json in the ACCDATA folder: {"key": "FIELD", "records": [{...}]};
// "key" names the field that must be unique and not blank (left out where there is none). Every
// move re-reads the file and every save or removal rewrites it, so other processes see the change.
using System.Text.Json;
using RensaRia.Connector.UK;

namespace SdoStandIn;

public sealed class SdoRecord
{
    private readonly string _file;
    private List<Dictionary<string, object?>> _rows = [];
    private string? _key;
    private int _position = -1;
    private Dictionary<string, object?>? _buffer;
    private bool _adding;

    internal SdoRecord(string file)
    {
        _file = file;
    }

    public SdoFields Fields => new(this);

    public bool MoveFirst()
    {
        Load();
        _position = 0;
        return Current();
    }

    public bool MoveNext()
    {
        _position++;
        return Current();
    }

    /// <summary>
    /// Starts a blank record; its fields are saved by Update.
    /// </summary>
    public void AddNew()
    {
        Load();
        _buffer = new Dictionary<string, object?>(StringComparer.Ordinal);
        _adding = true;
    }

    /// <summary>
    /// Opens the current record for changes; they are saved by Update.
    /// </summary>
    public void Edit()
    {
        if (_position < 0 || _position >= _rows.Count)
        {
            throw new InvalidOperationException("No current record.");
        }

        _buffer = new Dictionary<string, object?>(_rows[_position], StringComparer.Ordinal);
        _adding = false;
    }

    /// <summary>
    /// Saves the added or edited record; false when its key is blank or held by another record.
    /// </summary>
    public bool Update()
    {
        if (_buffer is null)
        {
            return false;
        }

        if (_key is not null)
        {
            var key = Convert.ToString(_buffer.TryGetValue(_key, out var value) ? value : null, System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(key) || _rows.Where((row, index) => _adding || index != _position)
                    .Any(row => Convert.ToString(row.TryGetValue(_key, out var other) ? other : null, System.Globalization.CultureInfo.InvariantCulture) == key))
            {
                return false;
            }
        }

        if (_adding)
        {
            _rows.Add(_buffer);
            _position = _rows.Count - 1;
        }
        else
        {
            _rows[_position] = _buffer;
        }

        _buffer = null;
        Save();
        return true;
    }

    public bool Remove()
    {
        if (_position < 0 || _position >= _rows.Count)
        {
            return false;
        }

        _rows.RemoveAt(_position);
        _buffer = null;
        Save();
        return true;
    }

    internal object? Get(string name)
    {
        var row = _buffer ?? (_position >= 0 && _position < _rows.Count ? _rows[_position] : throw new InvalidOperationException("No current record."));
        return row.TryGetValue(name, out var value) ? value : null;
    }

    internal void Set(string name, object? value)
    {
        (_buffer ?? throw new InvalidOperationException("Call AddNew or Edit before setting a field."))[name] = value;
    }

    private bool Current()
    {
        _buffer = null;
        return _position < _rows.Count;
    }

    private void Load()
    {
        using var document = JsonDocument.Parse(File.ReadAllText(_file));
        _key = document.RootElement.TryGetProperty("key", out var key) ? key.GetString() : null;
        _rows = document.RootElement.GetProperty("records").EnumerateArray()
            .Select(row => row.EnumerateObject().ToDictionary(property => property.Name, property => Read(property.Value), StringComparer.Ordinal))
            .ToList();
    }

    private void Save()
    {
        var data = new Dictionary<string, object?> { ["key"] = _key, ["records"] = _rows };
        File.WriteAllText(_file, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static object? Read(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.TryGetInt32(out var number) ? number : value.GetDouble(),
        JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
        _ => null,
    };
}

public sealed class SdoFields : ISdoFields
{
    private readonly SdoRecord _record;

    internal SdoFields(SdoRecord record)
    {
        _record = record;
    }

    public ISdoFieldValue Item(ref object index) => new SdoFieldValue(_record, (string)index);
}

/// <summary>
/// One named field of whichever record the record object is on when Value is read or set.
/// </summary>
public sealed class SdoFieldValue : ISdoFieldValue
{
    private readonly SdoRecord _record;
    private readonly string _name;

    internal SdoFieldValue(SdoRecord record, string name)
    {
        _record = record;
        _name = name;
    }

    public object Value
    {
        get => _record.Get(_name)!;
        set => _record.Set(_name, value);
    }
}
