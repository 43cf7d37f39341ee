/*
 * Looks up one inventory item by the request's id and returns its fields as an anonymous object
 * with the keys the caller reads.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private static object GetItem(object company, BridgeRequest request)
        {
            string id = ReadPayloadString(request, "id");
            // The company object is used dynamically, so the whole inventory list is fetched on
            // each call and searched by FindById.
            dynamic item = FindById(((dynamic)company).Factories.InventoryItemFactory.List(), id);
            // A missing item becomes a ResourceNotFound error naming the id, so no null result
            // reaches the caller.
            if (item == null)
            {
                throw new BridgeException("ResourceNotFound", "Item not found: " + id);
            }
            // nominalCode and costPrice are always null here, so callers get those keys in the result but
            // never a value from this lookup.
            return new
            {
                stockCode = ReadString(item, "ID"),
                description = ReadString(item, "Description"),
                category = ReadString(item, "Category"),
                nominalCode = (string)null,
                unitOfSale = ReadString(item, "StockingUnitOfMeasure"),
                salesPrice = ReadFirstPrice(item),
                costPrice = (decimal?)null,
                quantityInStock = ReadQuantityOnHand(item),
                taxCode = ReadShort(item, "SalesTaxType")
            };
        }
    }
}
