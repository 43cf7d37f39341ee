/*
 * Loads the company's customer list view and turns each row into an anonymous customer record,
 * using the shared Read helpers for each field. An optional limit stops the loop early.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        /// <summary>
        /// A null limit means every row is returned.
        /// </summary>
        private static System.Collections.Generic.List<object> ListCustomers(dynamic company, int? limit)
        {
            dynamic view = company.Factories.CustomerFactory.List();
            view.Load();

            var result = new System.Collections.Generic.List<object>();
            foreach (dynamic row in Enumerate(view))
            {
                // The cap is checked before each add, so a limit of 3 breaks on the fourth row
                // with exactly 3 records. A limit of 0 or a negative limit returns an empty list.
                if (limit.HasValue && result.Count >= limit.Value)
                {
                    break;
                }

                // customerNumber falls back to the ID when AccountNumber reads as null. currency is
                // always null.
                result.Add(new
                {
                    accountRef = ReadString(row, "ID"),
                    customerNumber = ReadString(row, "AccountNumber") ?? ReadString(row, "ID"),
                    name = ReadString(row, "Name"),
                    contactName = ReadNestedString(row, "BillToContact", "Name"),
                    telephone = ReadFirstPhoneNumber(row),
                    email = ReadString(row, "Email"),
                    status = ReadCustomerStatus(row),
                    currency = (string)null,
                    balance = ReadDecimal(row, "Balance"),
                    creditLimit = ReadNestedDecimal(row, "Terms", "CreditLimit"),
                    address = ReadAddress(row, "BillToContact")
                });
            }

            // If the view yields no rows, the result is an empty list, not null.
            return result;
        }
    }
}
