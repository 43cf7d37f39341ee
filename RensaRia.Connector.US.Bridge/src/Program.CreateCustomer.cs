/*
 * Creates and saves a customer from a bridge request's payload. It first checks that an account
 * reference and a name are present, then builds the customer through the company's customer
 * factory. Required fields are set before optional ones, and the customer is saved last. The
 * result reads values back from the saved customer, and failures surface as BridgeException with
 * the codes InvalidCustomerData or CustomerSaveFailed.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private static object CreateCustomer(dynamic company, BridgeRequest request)
        {
            // Both required values are checked before the factory is called, so bad input never
            // creates a customer object.
            string accountRef = ReadPayloadString(request, "accountRef");
            string name = ReadPayloadString(request, "name");
            if (string.IsNullOrWhiteSpace(accountRef))
            {
                throw new BridgeException("InvalidCustomerData", "customers.create requires payload.code, payload.customerNumber, or payload.externalId.");
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new BridgeException("InvalidCustomerData", "customers.create requires payload.name.");
            }

            dynamic customer = company.Factories.CustomerFactory.Create();
            // Assigning ID or Name can throw from the customer object, and its message is returned
            // under InvalidCustomerData.
            try
            {
                customer.ID = accountRef;
                customer.Name = name;
            }
            catch (Exception ex)
            {
                throw new BridgeException("InvalidCustomerData", ex.Message);
            }

            // Optional fields have no surrounding try here, so how their failures are handled is
            // left to these helpers.
            TrySet(customer, "AccountNumber", ReadPayloadString(request, "customerNumber"));
            TrySet(customer, "Email", ReadPayloadString(request, "email"));
            SetFirstPhoneNumber(customer, ReadPayloadString(request, "telephone"));
            SetCustomerAddress(customer, ReadPayloadObject(request, "address"));

            try
            {
                customer.Save();
            }
            catch (Exception ex)
            {
                throw new BridgeException("CustomerSaveFailed", ex.Message);
            }

            // ID, Name and Email fall back to payload values when the read-back gives null;
            // customerNumber, telephone and address stay null, and the object casts let those null
            // members have a type.
            return new
            {
                objectName = "Customer",
                accountRef = ReadString(customer, "ID") ?? accountRef,
                customerNumber = (object)ReadString(customer, "AccountNumber"),
                name = ReadString(customer, "Name") ?? name,
                telephone = (object)ReadFirstPhoneNumber(customer),
                email = (object)(ReadString(customer, "Email") ?? ReadPayloadString(request, "email")),
                address = (object)ReadAddress(customer, "BillToContact"),
                diagnostics = new[] {
                    new
                    {
                        // success is always true here, because a failed save has already thrown
                        // CustomerSaveFailed.
                        objectName = "Customer",
                        success = true,
                        error = (string)null
                    }
                }
            };
        }
    }
}
