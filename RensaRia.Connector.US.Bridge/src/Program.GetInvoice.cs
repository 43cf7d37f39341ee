/*
 * Finds one sales invoice whose reference or customer purchase order number matches the requested
 * id, ignoring case, and returns its header, mapped lines and a diagnostics list. All invoices are
 * loaded through the company's sales invoice factory and scanned in order, so the first match
 * wins. Customer and inventory id maps are built once before the scan. The same reads list goes to
 * the customer resolver and the line mapper, and is returned as diagnostics. If nothing matches, a
 * ResourceNotFound error is thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private static object GetInvoice(object company, BridgeRequest request)
        {
            var invoiceId = ReadPayloadString(request, "id");
            dynamic factories = ((dynamic)company).Factories;
            dynamic factory = factories.SalesInvoiceFactory;
            var query = factory.List();
            query.Load();

            var reads = new List<object> { new { objectName = "SalesInvoice", success = true, error = (string)null } };
            // These maps are built even when no invoice matches.
            var customerIds = BuildCustomerIdMap(company);
            var inventoryItemIds = BuildInventoryItemIdMap(company);

            foreach (dynamic invoice in (IEnumerable)Enumerate(query))
            {
                var invoiceNumber = ReadReference(invoice);
                var purchaseOrderNumber = ReadString(invoice, "CustomerPurchaseOrderNumber");
                // The id may be either number, so an invoice number that equals another invoice's
                // purchase order number matches whichever comes first.
                if (String.Equals(invoiceNumber, invoiceId, StringComparison.OrdinalIgnoreCase) || String.Equals(purchaseOrderNumber, invoiceId, StringComparison.OrdinalIgnoreCase))
                {
                    var taxAmount = (decimal?)ReadDecimal(invoice, "SalesTaxAmount");
                    // The first non-null of Amount, Total and AmountDue is used.
                    var total = (decimal?)(ReadDecimal(invoice, "Amount")
                        ?? ReadDecimal(invoice, "Total")
                        ?? ReadDecimal(invoice, "AmountDue"));
                    var customerReference = ReadProperty(invoice, "CustomerReference");
                    var customerId = ResolveCustomerId(company, customerReference, customerIds, reads);
                    var record = new
                    {
                        transactionNumber = invoiceNumber,
                        type = "SalesInvoice",
                        date = ReadDate(invoice, "Date"),
                        dueDate = ReadDate(invoice, "DateDue"),
                        status = ReadBool(invoice, "IsPosted") == false ? "unposted" : "posted",
                        accountRef = customerId,
                        nominalCode = (string)null,
                        details = ReadString(invoice, "CustomerNote")
                            ?? ReadString(invoice, "InternalNote"),
                        reference = purchaseOrderNumber,
                        netAmount = total.HasValue && taxAmount.HasValue ? (decimal?)(total.Value - taxAmount.Value) : total,
                        taxAmount = taxAmount
                    };

                    return new
                    {
                        sourceObject = "SalesInvoice",
                        diagnostics = reads,
                        invoice = record,
                        lines = MapInvoiceLines(company, invoice, inventoryItemIds, reads)
                    };
                }
            }

            throw new BridgeException("ResourceNotFound", "Invoice not found: " + invoiceId);
        }
    }
}
