/*
 * Builds a list of anonymous inventory records by reading a company's inventory item list through
 * dynamic calls. It maps each item's fields with helper readers and stops once an optional limit
 * is reached.
 */
namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private static System.Collections.Generic.List<object> ListItems(object company, int? limit)
        {
            dynamic items = ((dynamic)company).Factories.InventoryItemFactory.List();
            items.Load();
            var list = new System.Collections.Generic.List<object>();
            foreach (var item in Enumerate(items))
            {
                // The check runs before adding, so a limit of 2 yields at most 2 records, a limit
                // of 0 or below returns an empty list, and a null limit reads every item.
                if (limit.HasValue && list.Count >= limit.Value)
                    break;

                // NominalCode and CostPrice are always null here.
                list.Add(new
                {
                    StockCode = ReadString(item, "ID"),
                    Description = ReadString(item, "Description"),
                    Category = ReadString(item, "Category"),
                    NominalCode = (string)null,
                    UnitOfSale = ReadString(item, "StockingUnitOfMeasure"),
                    SalesPrice = ReadFirstPrice(item),
                    CostPrice = (decimal?)null,
                    QuantityInStock = ReadQuantityOnHand(item),
                    TaxCode = ReadShort(item, "SalesTaxType"),
                });
            }
            return list;
        }
    }
}
