/*
 * Lists sales invoices from a company object, which is accessed dynamically, and maps each one to
 * an anonymous record. The records use a fixed set of field names. Reading stops once the optional
 * limit is reached. Each invoice that throws is skipped and its message is added to a diagnostics
 * list instead. The result carries the records, the diagnostics and the source object name.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private static object ListInvoices(object company, int? limit)
        {
            dynamic salesInvoiceFactory = ((dynamic)company).Factories.SalesInvoiceFactory;
            dynamic salesInvoices = salesInvoiceFactory.List();
            // The list is loaded before it is enumerated.
            salesInvoices.Load();

            List<object> invoices = new List<object>();
            // The diagnostics always begin with one success entry, even when individual invoices
            // fail later.
            List<object> errors = new List<object>
            {
                new { ObjectName = "SalesInvoice", Success = true, Error = (string)null }
            };

            // The map is built once and then shared by every customer lookup in the loop.
            Dictionary<string, string> customerIdMap = BuildCustomerIdMap(company);

            foreach (dynamic invoice in Enumerate(salesInvoices))
            {
                // Only successfully mapped invoices count toward the limit, so with a limit of 0
                // the loop stops before reading any invoice.
                if (limit.HasValue && invoices.Count >= limit.Value)
                {
                    break;
                }

                try
                {
                    decimal? tax = ReadDecimal(invoice, "SalesTaxAmount");
                    // The first non-null of these three readings is used.
                    decimal? amount = ReadDecimal(invoice, "Amount")
                        ?? ReadDecimal(invoice, "Total")
                        ?? ReadDecimal(invoice, "AmountDue");
                    dynamic customerReference = ReadProperty(invoice, "CustomerReference");
                    // The errors list is passed along with the map, so the resolver has access to
                    // the same diagnostics.
                    object customerId = ResolveCustomerId(company, customerReference, customerIdMap, errors);

                    // A null IsPosted reads as "posted". NetAmount with amount 120 and tax 20 is
                    // 100. If tax is missing, NetAmount is the amount itself.
                    invoices.Add(new
                    {
                        TransactionNumber = ReadReference(invoice),
                        Type = "SalesInvoice",
                        Date = ReadDate(invoice, "Date"),
                        DueDate = ReadDate(invoice, "DateDue"),
                        Status = ReadBool(invoice, "IsPosted") == false ? "unposted" : "posted",
                        AccountRef = customerId,
                        NominalCode = (string)null,
                        Details = ReadString(invoice, "CustomerNote") ?? ReadString(invoice, "InternalNote"),
                        Reference = ReadString(invoice, "CustomerPurchaseOrderNumber"),
                        NetAmount = amount.HasValue && tax.HasValue ? amount.Value - tax.Value : amount,
                        TaxAmount = tax
                    });
                }
                catch (Exception ex)
                {
                    errors.Add(new { ObjectName = "SalesInvoice", Success = false, Error = ex.Message });
                }
            }

            return new
            {
                SourceObject = "SalesInvoice",
                Diagnostics = errors,
                Invoices = invoices
            };
        }
    }
}
