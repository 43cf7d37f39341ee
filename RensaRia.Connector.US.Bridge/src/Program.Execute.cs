/*
 * Runs one bridge request from start to finish. It creates a session for the API directory and
 * begins it with the application id. It resolves the company and checks access, asking for access
 * when no credentials exist. It then opens a workspace for that company and sends the request to a
 * handler chosen by the operation string. End is called in the finally block once Begin has
 * succeeded, so it runs whether the handler returns or throws. The two using blocks then dispose
 * the workspace before the session.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        /// <summary>
        /// Every path either returns a handler's result from inside the workspace block or throws,
        /// so callers get an object or an exception and never a silent null from this method
        /// itself.
        /// </summary>
        private static object Execute(BridgeRequest request)
        {
            dynamic session = CreateSession(request.ApiDirectory);
            using (session)
            {
                // A null ApplicationId is passed to Begin as an empty string.
                session.Begin(request.ApplicationId ?? "");
                try
                {
                    dynamic company = ResolveCompany(session, request);
                    // VerifyAccess is checked first. Only a NoCredentials result leads to
                    // RequestAccess, and that second result replaces the first.
                    dynamic authorization = ReadAuthorization(session.VerifyAccess(company));
                    if (authorization == AuthorizationResult.NoCredentials)
                    {
                        authorization = ReadAuthorization(session.RequestAccess(company));
                    }

                    // Any result, whether from verification or from the access request, goes
                    // through ThrowIfUnauthorized before a workspace is opened.
                    ThrowIfUnauthorized(authorization);

                    // Because this using block is inside the try, the workspace is disposed before
                    // session.End runs in the finally block.
                    dynamic workspace = session.Open(company);
                    using (workspace)
                    {
                        switch (request.Operation)
                        {
                            case "info.get":
                                return ResourceInfo(workspace, request);
                            // All five us.* operations share ExecuteResource, which receives the
                            // whole request, operation string included.
                            case "us.list":
                            case "us.get":
                            case "us.create":
                            case "us.update":
                            case "us.delete":
                                return ExecuteResource(workspace, request);
                            case "us.snapshot":
                                return ReadSnapshotRecords(workspace, request);
                            case "company.get":
                                // company.get reads from the resolved company object rather than
                                // from the opened workspace.
                                return GetCompany(company);
                            // List discovery passes a label, the factory method name as text, the
                            // factory's List() result and request.Limit. Create-surface discovery
                            // passes the factory object itself.
                            case "field-discovery.customers":
                                return DiscoverList("customers", "CustomerFactory.List", workspace.Factories.CustomerFactory.List(), request.Limit);
                            case "field-discovery.customer-create-surface":
                                return DiscoverCreateSurface("customers", "CustomerFactory", workspace.Factories.CustomerFactory);
                            case "field-discovery.items":
                                return DiscoverList("items", "InventoryItemFactory.List", workspace.Factories.InventoryItemFactory.List(), request.Limit);
                            case "field-discovery.item-create-surface":
                                return DiscoverCreateSurface("items", "InventoryItemFactory", workspace.Factories.InventoryItemFactory);
                            case "field-discovery.invoices":
                                return DiscoverList("invoices", "SalesInvoiceFactory.List", workspace.Factories.SalesInvoiceFactory.List(), request.Limit);
                            case "field-discovery.invoice-create-surface":
                                return DiscoverCreateSurface("invoices", "SalesInvoiceFactory", workspace.Factories.SalesInvoiceFactory);
                            case "field-discovery.invoice-create-assignment-probe":
                                return DiscoverInvoiceCreateAssignment(workspace, request);
                            case "customers.list":
                                // Customer and item lists are wrapped as { customers = ... } and
                                // { items = ... }, while ListInvoices supplies its own result shape.
                                return new { customers = ListCustomers(workspace, request.Limit) };
                            case "customers.get":
                                return GetCustomer(workspace, request);
                            case "customers.create":
                                return CreateCustomer(workspace, request);
                            case "items.list":
                                return new { items = ListItems(workspace, request.Limit) };
                            case "items.get":
                                return GetItem(workspace, request);
                            case "invoices.list":
                                return ListInvoices(workspace, request.Limit);
                            case "invoices.get":
                                return GetInvoice(workspace, request);
                            case "invoices.create":
                                return CreateInvoice(workspace, request);
                            // Operation matching is exact and case-sensitive, so any other
                            // spelling ends up here.
                            default:
                                throw new BridgeException("UnknownOperation", "Unknown operation: " + request.Operation);
                        }
                    }
                }
                finally
                {
                    session.End();
                }
            }
        }
    }
}
