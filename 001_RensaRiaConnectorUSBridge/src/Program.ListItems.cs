namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        /// <summary>
        /// Returns one anonymous entry per inventory item, in enumeration order.
        /// </summary>
        private static System.Collections.Generic.List<object> ListItems(object company, int? limit)
        {
            dynamic factory = ((dynamic)company).Factories.InventoryItemFactory.List();
            factory.Load();
            var list = new System.Collections.Generic.List<object>();
            foreach (var id in Enumerate(factory))
            {
                // Checked before reading each item, so a limit of 0 returns an empty list, 5 stops
                // after five entries, and null reads every item.
                if (limit.HasValue && list.Count >= limit.Value)
                    break;
                var sku = ReadString(id, "ID");
                var name = ReadString(id, "Description");
                var category = ReadString(id, "Category");
                var unit = ReadString(id, "StockingUnitOfMeasure");
                var basePrice = ReadFirstPrice(id);
                var onHand = ReadQuantityOnHand(id);
                var salesTaxType = ReadShort(id, "SalesTaxType");

                // NominalCode and CostPrice are always null here.
                list.Add(new
                {
                    StockCode = sku,
                    Description = name,
                    Category = category,
                    NominalCode = (string)null,
                    UnitOfSale = unit,
                    SalesPrice = basePrice,
                    CostPrice = (decimal?)null,
                    QuantityInStock = onHand,
                    TaxCode = salesTaxType,
                });
            }
            return list;
        }
    }
}
