/*
 * Describes a catalog item in a neutral form: identity and revision fields, a source reference,
 * optional catalog and pricing values, and diagnostics. Values enter only through the constructor
 * or the init setters. Deconstruct returns them in the same order.
 */
namespace RensaRia.Adapter.Abstractions;

public sealed record NeutralItem
{
    public string Id { get; init; }
    public string ObjectType { get; init; }
    /// <summary>
    /// Both timestamps are kept as plain strings. Nothing here parses or checks their format or
    /// order.
    /// </summary>
    public string CreatedAt { get; init; }
    public string UpdatedAt { get; init; }
    public string RevisionNumber { get; init; }
    public NeutralResourceSource Source { get; init; }
    public string? Sku { get; init; }
    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? ItemType { get; init; }
    public decimal? QuantityOnHand { get; init; }
    public decimal? SalesPrice { get; init; }
    public decimal? PurchasePrice { get; init; }
    public string? UnitOfMeasure { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two items whose diagnostics hold equal
    /// entries in different list instances are not equal.
    /// </summary>
    public IReadOnlyList<NeutralAdapterDiagnostic> Diagnostics { get; init; }

    /// <summary>
    /// Diagnostics is optional. When it is omitted, the property is stored as null rather than as
    /// an empty list, so code that enumerates Diagnostics must handle null.
    /// </summary>
    public NeutralItem(
        string Id, 
        string ObjectType, 
        string CreatedAt, 
        string UpdatedAt, 
        string RevisionNumber, 
        NeutralResourceSource Source, 
        string? Sku, 
        string? Name, 
        string? Description, 
        string? ItemType, 
        decimal? QuantityOnHand, 
        decimal? SalesPrice, 
        decimal? PurchasePrice, 
        string? UnitOfMeasure, 
        IReadOnlyList<NeutralAdapterDiagnostic>? Diagnostics = null)
    {
        this.Id = Id;
        this.ObjectType = ObjectType;
        this.CreatedAt = CreatedAt;
        this.UpdatedAt = UpdatedAt;
        this.RevisionNumber = RevisionNumber;
        this.Source = Source;
        this.Sku = Sku;
        this.Name = Name;
        this.Description = Description;
        this.ItemType = ItemType;
        this.QuantityOnHand = QuantityOnHand;
        this.SalesPrice = SalesPrice;
        this.PurchasePrice = PurchasePrice;
        this.UnitOfMeasure = UnitOfMeasure;
        this.Diagnostics = Diagnostics;
    }

    /// <summary>
    /// The out parameters follow constructor order, so positional deconstruction lines up with
    /// positional construction. Diagnostics comes last and may be null.
    /// </summary>
    public void Deconstruct(
        out string Id, 
        out string ObjectType, 
        out string CreatedAt, 
        out string UpdatedAt, 
        out string RevisionNumber, 
        out NeutralResourceSource Source, 
        out string? Sku, 
        out string? Name, 
        out string? Description, 
        out string? ItemType, 
        out decimal? QuantityOnHand, 
        out decimal? SalesPrice, 
        out decimal? PurchasePrice, 
        out string? UnitOfMeasure, 
        out IReadOnlyList<NeutralAdapterDiagnostic> Diagnostics)
    {
        Id = this.Id;
        ObjectType = this.ObjectType;
        CreatedAt = this.CreatedAt;
        UpdatedAt = this.UpdatedAt;
        RevisionNumber = this.RevisionNumber;
        Source = this.Source;
        Sku = this.Sku;
        Name = this.Name;
        Description = this.Description;
        ItemType = this.ItemType;
        QuantityOnHand = this.QuantityOnHand;
        SalesPrice = this.SalesPrice;
        PurchasePrice = this.PurchasePrice;
        UnitOfMeasure = this.UnitOfMeasure;
        Diagnostics = this.Diagnostics;
    }
}
