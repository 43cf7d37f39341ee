/*
 * Looks up one customer by the request's "id" payload value among the company's customers and maps
 * it to an anonymous object for the bridge response. When no customer matches, it throws a
 * BridgeException with the ResourceNotFound code.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private static object GetCustomer(object company, BridgeRequest request)
        {
            var customerId = ReadPayloadString(request, "id");
            // The company object is used through dynamic, so Factories and CustomerFactory are
            // resolved at runtime, and a missing member fails only when this line runs.
            dynamic customerFactory = ((dynamic)company).Factories.CustomerFactory;
            // The full customer list is fetched, then FindById picks the entry matching the
            // requested ID.
            dynamic customer = FindById(customerFactory.List(), customerId);
            if (customer == null)
            {
                // The message carries the requested ID as read from the payload.
                throw new BridgeException("ResourceNotFound", "Customer not found: " + customerId);
            }

            // customerNumber falls back to the ID when AccountNumber reads as null; currency is
            // always null.
            return new
            {
                accountRef = ReadString(customer, "ID"),
                customerNumber = ReadString(customer, "AccountNumber") ?? ReadString(customer, "ID"),
                name = ReadString(customer, "Name"),
                contactName = ReadNestedString(customer, "BillToContact", "Name"),
                telephone = ReadFirstPhoneNumber(customer),
                email = ReadString(customer, "Email"),
                status = ReadCustomerStatus(customer),
                currency = (string)null,
                balance = ReadDecimal(customer, "Balance"),
                creditLimit = ReadNestedDecimal(customer, "Terms", "CreditLimit"),
                address = ReadAddress(customer, "BillToContact")
            };
        }
    }
}
