/*
 * Builds a diagnostic report of how a new sales invoice reacts when it is given a customer looked
 * up by the payload's accountRef and, optionally, an inventory item looked up by stockCode. After
 * looking both up, it creates an invoice and tries a fixed set of property assignments, recording
 * each outcome from TrySetWithResult. It then calls Validate and returns snapshots from
 * DiscoverObject taken before and after. The invoice is only validated here, with no call to save
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private static object DiscoverInvoiceCreateAssignment(dynamic company, BridgeRequest request)
        {
            var accountRef = ReadPayloadString(request, "accountRef");
            var stockCode = ReadPayloadString(request, "stockCode");
            var assignments = new List<string>();

            dynamic customer = FindById(company.Factories.CustomerFactory.List(), accountRef);
            // A blank or whitespace stockCode skips the inventory lookup, so no sales line is
            // added later.
            dynamic inventoryItem = string.IsNullOrWhiteSpace(stockCode)
                ? null
                : FindById(company.Factories.InventoryItemFactory.List(), stockCode);

            // Without a matching customer no invoice is created, and the result reports
            // createCalled as false with an empty assignments list.
            if (customer == null)
            {
                return new
                {
                    accountRef,
                    stockCode,
                    createCalled = false,
                    assignments
                };
            }

            dynamic invoiceObject = company.Factories.SalesInvoiceFactory.Create();
            // This snapshot is taken before any assignment so it can be compared with
            // customerReferenceAfter in the result.
            var customerReferenceBefore = DiscoverObject(ReadProperty(invoiceObject, "CustomerReference"), 0, 2, includeMethods: false);
            var customerKey = ReadProperty(customer, "Key");
            var shipToContact = ReadProperty(customer, "ShipToContact");
            var billToContact = ReadProperty(customer, "BillToContact");

            // Each outcome is appended in call order, so assignments lines up with the attempted
            // properties.
            assignments.Add(TrySetWithResult(invoiceObject, "CustomerReference", customerKey));
            assignments.Add(TrySetWithResult(invoiceObject, "ShipToContact", shipToContact));
            assignments.Add(TrySetWithResult(invoiceObject, "Date", DateTime.Today));
            assignments.Add(TrySetWithResult(invoiceObject, "CustomerPurchaseOrderNumber", ReadPayloadString(request, "reference")));

            if (inventoryItem != null)
            {
                var salesInvoiceLine = invoiceObject.AddSalesLine();
                assignments.Add(TrySetWithResult(salesInvoiceLine, "InventoryItemReference", ReadProperty(inventoryItem, "Key")));
                // A fixed quantity of 1 at a unit price of 20 gives one test line, and
                // salesLinesAdded then reports 1.
                assignments.Add(TrySetWithResult(salesInvoiceLine, "Quantity", 1m));
                assignments.Add(TrySetWithResult(salesInvoiceLine, "UnitPrice", 20m));
            }

            string validateError;
            // A failing Validate is caught and turned into "TypeName: message", so the probe still
            // returns its report.
            try
            {
                invoiceObject.Validate();
                validateError = "Validate() succeeded.";
            }
            catch (Exception ex)
            {
                validateError = ex.GetType().Name + ": " + ex.Message;
            }

            // BillToContact is reported here but never assigned to the invoice.
            return new
            {
                accountRef,
                stockCode,
                createCalled = true,
                inventoryFound = inventoryItem != null,
                customer = DiscoverObject(customer, 0, 1, includeMethods: false),
                customerKey = DiscoverObject(customerKey, 0, 2, includeMethods: false),
                billToContact = DiscoverObject(billToContact, 0, 1, includeMethods: false),
                shipToContact = DiscoverObject(shipToContact, 0, 1, includeMethods: false),
                customerReferenceBefore,
                customerReferenceAfter = DiscoverObject(ReadProperty(invoiceObject, "CustomerReference"), 0, 2, includeMethods: false),
                shipToContactAfter = DiscoverObject(ReadProperty(invoiceObject, "ShipToContact"), 0, 1, includeMethods: false),
                salesLinesAdded = inventoryItem == null ? 0 : 1,
                validateError,
                assignments
            };
        }
    }
}
