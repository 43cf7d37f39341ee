/*
 * Creates a sales invoice for the customer named by the payload's accountRef, fills its header
 * from the payload, adds one sales line per payload item, saves it and returns a summary object.
 * The customer and any stock items are looked up in the company's factory lists. A missing
 * customer, an unknown stock code or any exception from Save becomes a BridgeException with a
 * code. Save is called only after every line is built, so a lookup failure throws before the
 * invoice is saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private static object CreateInvoice(object company, BridgeRequest request)
        {
            string accountRef = ReadPayloadString(request, "accountRef");
            dynamic customer = FindById(((dynamic)company).Factories.CustomerFactory.List(), accountRef);
            if (customer == null)
            {
                throw new BridgeException("CustomerNotFound", accountRef);
            }

            // The customer's Key loads a reference record; when that returns null, the customer
            // itself supplies the Key and ShipToContact.
            dynamic reference = LoadCustomerReference(company, ReadProperty(customer, "Key"))
                                ?? customer;
            dynamic invoice = ((dynamic)company).Factories.SalesInvoiceFactory.Create();
            invoice.CustomerReference = reference.Key;
            TrySet(invoice, "ShipToContact", ReadProperty(reference, "ShipToContact"));
            TrySet(invoice, "Date", ReadPayloadDate(request, "date") ?? DateTime.Today);
            TrySet(invoice, "CustomerPurchaseOrderNumber", ReadPayloadString(request, "reference"));
            TrySet(invoice, "CustomerNote", ReadPayloadString(request, "details"));
            // The same "details" value fills both the customer note and the internal note.
            TrySet(invoice, "InternalNote", ReadPayloadString(request, "details"));

            int lineNumber = 0;
            foreach (Dictionary<string, object> item in ReadPayloadArray(request, "items"))
            {
                // Every payload item counts toward itemCount; no items gives zero lines.
                lineNumber++;
                dynamic line = invoice.AddSalesLine();
                string stockCode = ReadDictionaryString(item, "stockCode");
                // A line with a blank or missing stockCode gets no inventory item reference.
                if (!string.IsNullOrWhiteSpace(stockCode))
                {
                    dynamic inventoryItem = FindById(((dynamic)company).Factories.InventoryItemFactory.List(), stockCode);
                    if (inventoryItem == null)
                    {
                        throw new BridgeException("InvoiceSaveFailed", "Item not found for invoices.create: " + stockCode);
                    }

                    line.InventoryItemReference = inventoryItem.Key;
                }

                decimal quantity = ReadDictionaryDecimal(item, "quantity") ?? decimal.One;
                // Unit price falls back to netAmount, then zero; e.g. an item with only netAmount
                // 30 gives quantity 1, unit price 30 and amount 30.
                decimal unitPrice = ReadDictionaryDecimal(item, "unitPrice") ?? (ReadDictionaryDecimal(item, "netAmount") ?? decimal.Zero);
                TrySet(line, "Description", ReadDictionaryString(item, "description") ?? stockCode);
                TrySet(line, "Quantity", quantity);
                TrySet(line, "UnitPrice", unitPrice);
                // An explicit netAmount wins over the product; e.g. quantity 2 and unitPrice 12.5
                // with no netAmount give amount 25.
                TrySet(line, "Amount", ReadDictionaryDecimal(item, "netAmount") ?? (quantity * unitPrice));
                TrySet(line, "SalesTaxType", ReadDictionaryShort(item, "taxCode"));
            }

            try
            {
                invoice.Save();
            }
            catch (Exception ex)
            {
                // Only the message of the original exception is carried into the BridgeException.
                throw new BridgeException("InvoiceSaveFailed", ex.Message);
            }

            // Diagnostics report success because this point is reached only when Save returned
            // without throwing.
            return new
            {
                objectName = "SalesInvoice",
                invoiceReference = ReadReference(invoice),
                accountRef = accountRef,
                itemCount = lineNumber,
                diagnostics = new[]
                {
                    new
                    {
                        objectName = "SalesInvoice",
                        success = true,
                        error = (string)null
                    }
                }
            };
        }
    }
}
