/*
 * Defines the fixed vocabularies of a connector contract as enums, each member paired through a
 * WireValue attribute with the exact string it stands for outside the program. The resource and
 * action enums for the two regional APIs line up with the operation names in DurableOperation, and
 * SageResource holds every resource either region offers. Because member order differs between
 * enums that share wire strings, matching members across enums must go by wire string, not by
 * integer value.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace RensaRia.Connector.Common
{
    /// <summary>
    /// The four wire strings share the "resource." prefix followed by the lowercase member name, so
    /// created, updated, deleted and reset all sit in one namespace of change events.
    /// </summary>
    public enum ResourceChangeType
    {
        [WireValue("resource.created")]
        Created,
        [WireValue("resource.updated")]
        Updated,
        [WireValue("resource.deleted")]
        Deleted,
        [WireValue("resource.reset")]
        Reset,
    }

    /// <summary>
    /// Its thirty members are exactly the union of UkResource's thirteen and UsResource's
    /// twenty-four, with the same wire string for each shared name; the first thirteen follow
    /// UkResource's order.
    /// </summary>
    public enum SageResource
    {
        [WireValue("customers")]
        Customers,
        [WireValue("suppliers")]
        Suppliers,
        [WireValue("items")]
        Items,
        [WireValue("accounts")]
        Accounts,
        [WireValue("bank-accounts")]
        BankAccounts,
        [WireValue("invoices")]
        Invoices,
        [WireValue("sales-orders")]
        SalesOrders,
        [WireValue("purchase-orders")]
        PurchaseOrders,
        [WireValue("fixed-assets")]
        FixedAssets,
        [WireValue("price-lists")]
        PriceLists,
        [WireValue("customer-addresses")]
        CustomerAddresses,
        [WireValue("supplier-addresses")]
        SupplierAddresses,
        [WireValue("company-addresses")]
        CompanyAddresses,
        [WireValue("employees")]
        Employees,
        [WireValue("jobs")]
        Jobs,
        [WireValue("budgets")]
        Budgets,
        [WireValue("quotes")]
        Quotes,
        [WireValue("proposals")]
        Proposals,
        [WireValue("customer-credit-memos")]
        CustomerCreditMemos,
        [WireValue("receipts")]
        Receipts,
        [WireValue("advance-receipts")]
        AdvanceReceipts,
        [WireValue("payments")]
        Payments,
        [WireValue("advance-payments")]
        AdvancePayments,
        [WireValue("customer-payments")]
        CustomerPayments,
        [WireValue("supplier-receipts")]
        SupplierReceipts,
        [WireValue("purchase-invoices")]
        PurchaseInvoices,
        [WireValue("supplier-credit-memos")]
        SupplierCreditMemos,
        [WireValue("journal-entries")]
        JournalEntries,
        [WireValue("tax-codes")]
        TaxCodes,
        [WireValue("tax-agencies")]
        TaxAgencies,
    }

    /// <summary>
    /// Has the same five members, in the same order and with the same wire strings, as UsAction, so
    /// the two differ only in type.
    /// </summary>
    public enum UkAction
    {
        [WireValue("list")]
        List,
        [WireValue("get")]
        Get,
        [WireValue("create")]
        Create,
        [WireValue("update")]
        Update,
        [WireValue("delete")]
        Delete,
    }

    /// <summary>
    /// Every member here also exists in SageResource at the same position, so Customers is 0 and
    /// CompanyAddresses is 12 in both enums.
    /// </summary>
    public enum UkResource
    {
        [WireValue("customers")]
        Customers,
        [WireValue("suppliers")]
        Suppliers,
        [WireValue("items")]
        Items,
        [WireValue("accounts")]
        Accounts,
        [WireValue("bank-accounts")]
        BankAccounts,
        [WireValue("invoices")]
        Invoices,
        [WireValue("sales-orders")]
        SalesOrders,
        [WireValue("purchase-orders")]
        PurchaseOrders,
        [WireValue("fixed-assets")]
        FixedAssets,
        [WireValue("price-lists")]
        PriceLists,
        [WireValue("customer-addresses")]
        CustomerAddresses,
        [WireValue("supplier-addresses")]
        SupplierAddresses,
        [WireValue("company-addresses")]
        CompanyAddresses,
    }

    public enum UsAction
    {
        [WireValue("list")]
        List,
        [WireValue("get")]
        Get,
        [WireValue("create")]
        Create,
        [WireValue("update")]
        Update,
        [WireValue("delete")]
        Delete,
    }

    /// <summary>
    /// Order differs from UkResource and SageResource: Accounts is 0 here but 3 there, so an
    /// integer cast between these enums would pick the wrong resource.
    /// </summary>
    public enum UsResource
    {
        [WireValue("accounts")]
        Accounts,
        [WireValue("customers")]
        Customers,
        [WireValue("suppliers")]
        Suppliers,
        [WireValue("items")]
        Items,
        [WireValue("employees")]
        Employees,
        [WireValue("jobs")]
        Jobs,
        [WireValue("budgets")]
        Budgets,
        [WireValue("quotes")]
        Quotes,
        [WireValue("proposals")]
        Proposals,
        [WireValue("sales-orders")]
        SalesOrders,
        [WireValue("invoices")]
        Invoices,
        [WireValue("customer-credit-memos")]
        CustomerCreditMemos,
        [WireValue("receipts")]
        Receipts,
        [WireValue("advance-receipts")]
        AdvanceReceipts,
        [WireValue("payments")]
        Payments,
        [WireValue("advance-payments")]
        AdvancePayments,
        [WireValue("customer-payments")]
        CustomerPayments,
        [WireValue("supplier-receipts")]
        SupplierReceipts,
        [WireValue("purchase-orders")]
        PurchaseOrders,
        [WireValue("purchase-invoices")]
        PurchaseInvoices,
        [WireValue("supplier-credit-memos")]
        SupplierCreditMemos,
        [WireValue("journal-entries")]
        JournalEntries,
        [WireValue("tax-codes")]
        TaxCodes,
        [WireValue("tax-agencies")]
        TaxAgencies,
    }

    /// <summary>
    /// Wire strings take the form "area.verb"; the regional ones join "uk." or "us." with the wire
    /// value of a UkAction or UsAction member, so UkCreate is "uk." plus "create".
    /// </summary>
    public enum DurableOperation
    {
        /// <summary>
        /// These four operations carry no region prefix and name no action enum value, unlike the
        /// ten regional ones that follow.
        /// </summary>
        [WireValue("company.get")]
        CompanyGet,
        [WireValue("customers.list")]
        CustomersList,
        [WireValue("items.list")]
        ItemsList,
        [WireValue("info.get")]
        InfoGet,
        /// <summary>
        /// The five uk operations follow UkAction order: list, get, create, update, delete.
        /// </summary>
        [WireValue("uk.list")]
        UkList,
        [WireValue("uk.get")]
        UkGet,
        [WireValue("uk.create")]
        UkCreate,
        [WireValue("uk.update")]
        UkUpdate,
        [WireValue("uk.delete")]
        UkDelete,
        /// <summary>
        /// The five us operations repeat the same verb order as the uk block, matching UsAction.
        /// </summary>
        [WireValue("us.list")]
        UsList,
        [WireValue("us.get")]
        UsGet,
        [WireValue("us.create")]
        UsCreate,
        [WireValue("us.update")]
        UsUpdate,
        [WireValue("us.delete")]
        UsDelete,
    }

    /// <summary>
    /// Unlike every other enum in this file, its wire strings are uppercase with underscores, such
    /// as "STALE_ATTEMPT" for StaleAttempt.
    /// </summary>
    public enum DurableProtocolError
    {
        [WireValue("INVALID_MESSAGE")]
        InvalidMessage,
        [WireValue("UNAUTHORIZED")]
        Unauthorized,
        [WireValue("STALE_ATTEMPT")]
        StaleAttempt,
        [WireValue("UNSUPPORTED_OPERATION")]
        UnsupportedOperation,
    }
}
