namespace RensaRia.Connector.UK;

/// <summary>
/// One engine and one connected workspace, shared by every caller; the workspace is the engine's
/// late-bound object, so callers reach its members through dynamic.
/// </summary>
public interface ISdoConnectionManager
{
    T UseWorkspace<T>(Func<dynamic, T> action);

    void Reconnect();
}

/// <summary>
/// The column types the catalog gives a record field.
/// </summary>
public enum SdoFieldType
{
    String,
    Char,
    TinyInt,
    SmallInt,
    Integer,
    Double,
    Float,
    Bit,
    Date,
}

/// <summary>
/// A record object's field collection: Item takes the field name and returns its value object.
/// </summary>
public interface ISdoFields
{
    ISdoFieldValue Item(ref object index);
}

/// <summary>
/// One field of the current record; reads and writes go to whichever record the object is on.
/// </summary>
public interface ISdoFieldValue
{
    object Value { get; set; }
}

internal sealed record SdoReadRowDto(object Record, IReadOnlyList<SdoFieldDto> Fields);
