/*
 * Carries the values used to create an item in a neutral form. It mirrors NeutralItem's revision,
 * catalog and pricing fields, adds an ExternalId, and has no Id, timestamps, Source or
 * Diagnostics.
 */
namespace RensaRia.Adapter.Abstractions;

public sealed record NeutralItemCreateRequest
{
    public string ExternalId { get; init; }
    public string RevisionNumber { get; init; }
    public string Sku { get; init; }
    public string Name { get; init; }
    public string? Description { get; init; }
    public string? ItemType { get; init; }
    public decimal? QuantityOnHand { get; init; }
    public decimal? SalesPrice { get; init; }
    public decimal? PurchasePrice { get; init; }
    public string? UnitOfMeasure { get; init; }

    /// <summary>
    /// ExternalId, RevisionNumber, Sku and Name are declared non-nullable while the rest are
    /// optional. The constructor stores every argument unchecked, so a null passed for those four
    /// is flagged only by compile-time nullable warnings.
    /// </summary>
    public NeutralItemCreateRequest(string ExternalId, string RevisionNumber, string Sku, string Name, string? Description, string? ItemType, decimal? QuantityOnHand, decimal? SalesPrice, decimal? PurchasePrice, string? UnitOfMeasure)
    {
        this.ExternalId = ExternalId;
        this.RevisionNumber = RevisionNumber;
        this.Sku = Sku;
        this.Name = Name;
        this.Description = Description;
        this.ItemType = ItemType;
        this.QuantityOnHand = QuantityOnHand;
        this.SalesPrice = SalesPrice;
        this.PurchasePrice = PurchasePrice;
        this.UnitOfMeasure = UnitOfMeasure;
    }

    /// <summary>
    /// Yields all ten values in constructor order, so positional deconstruction matches positional
    /// construction.
    /// </summary>
    public void Deconstruct(out string ExternalId, out string RevisionNumber, out string Sku, out string Name, out string? Description, out string? ItemType, out decimal? QuantityOnHand, out decimal? SalesPrice, out decimal? PurchasePrice, out string? UnitOfMeasure)
    {
        ExternalId = this.ExternalId;
        RevisionNumber = this.RevisionNumber;
        Sku = this.Sku;
        Name = this.Name;
        Description = this.Description;
        ItemType = this.ItemType;
        QuantityOnHand = this.QuantityOnHand;
        SalesPrice = this.SalesPrice;
        PurchasePrice = this.PurchasePrice;
        UnitOfMeasure = this.UnitOfMeasure;
    }
}
