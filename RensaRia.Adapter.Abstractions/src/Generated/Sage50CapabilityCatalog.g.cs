using System;
using System.Collections.Generic;
using System.Linq;

namespace RensaRia.Adapter.Abstractions.Generated;

public static class Sage50CapabilityCatalog
{
    public static IReadOnlyCollection<string> GetSupportedOperations(IEnumerable<string> capabilities)
    {
        var operations = new HashSet<string>(StringComparer.Ordinal);
        foreach (var capability in capabilities)
        {
            if (OperationsByCapability.TryGetValue(capability, out var ops))
            {
                foreach (var operation in ops)
                {
                    operations.Add(operation);
                }
            }
        }

        return operations.ToArray();
    }

    public static IReadOnlyCollection<string> FullPreviewCapabilities { get; } = new[] { "company:read", "customers:read", "customers:write", "customerContacts:read", "customerContacts:write", "customerAddresses:read", "customerAddresses:write", "vendors:read", "vendors:write", "vendorContacts:read", "vendorContacts:write", "vendorAddresses:read", "vendorAddresses:write", "items:read", "items:write", "itemCategories:read", "itemCategories:write", "itemPrices:read", "itemPrices:write", "inventoryAdjustments:read", "inventoryAdjustments:write", "inventoryTransactions:read", "inventoryTransactions:write", "quotes:read", "quotes:write", "proposals:read", "proposals:write", "salesOrders:read", "salesOrders:write", "salesInvoices:read", "salesInvoices:write", "salesCreditMemos:read", "salesCreditMemos:write", "receipts:read", "receipts:write", "deposits:read", "deposits:write", "invoices:read", "invoices:write", "purchaseOrders:read", "purchaseOrders:write", "purchaseInvoices:read", "purchaseInvoices:write", "vendorCreditMemos:read", "vendorCreditMemos:write", "vendorPayments:read", "vendorPayments:write", "checks:read", "checks:write", "accounts:read", "accounts:write", "journalEntries:read", "journalEntries:write", "departments:read", "departments:write", "taxCodes:read", "taxCodes:write", "taxAgencies:read", "taxAgencies:write", "bankAccounts:read", "bankAccounts:write", "bankTransactions:read", "bankTransactions:write", "bankReconciliations:read", "bankReconciliations:write", "jobs:read", "jobs:write", "phases:read", "phases:write", "costCodes:read", "costCodes:write", "changeOrders:read", "changeOrders:write", "fixedAssets:read", "fixedAssets:write", "attachments:read", "attachments:write", "reports:read", "nativeResources:read" };

    public static IReadOnlyCollection<string> OperationNames { get; } = new[] { "company.get", "customers.list", "customers.get", "customers.create", "customers.update", "customerContacts.list", "customerContacts.get", "customerContacts.create", "customerContacts.update", "customerAddresses.list", "customerAddresses.get", "customerAddresses.create", "customerAddresses.update", "vendors.list", "vendors.get", "vendors.create", "vendors.update", "vendorContacts.list", "vendorContacts.get", "vendorContacts.create", "vendorContacts.update", "vendorAddresses.list", "vendorAddresses.get", "vendorAddresses.create", "vendorAddresses.update", "items.list", "items.get", "items.create", "items.update", "itemCategories.list", "itemCategories.get", "itemCategories.create", "itemCategories.update", "itemPrices.list", "itemPrices.get", "itemPrices.create", "itemPrices.update", "inventoryAdjustments.list", "inventoryAdjustments.get", "inventoryAdjustments.create", "inventoryAdjustments.update", "inventoryTransactions.list", "inventoryTransactions.get", "inventoryTransactions.create", "inventoryTransactions.update", "quotes.list", "quotes.get", "quotes.create", "quotes.update", "proposals.list", "proposals.get", "proposals.create", "proposals.update", "salesOrders.list", "salesOrders.get", "salesOrders.create", "salesOrders.update", "salesInvoices.list", "salesInvoices.get", "salesInvoices.create", "salesInvoices.update", "salesCreditMemos.list", "salesCreditMemos.get", "salesCreditMemos.create", "salesCreditMemos.update", "receipts.list", "receipts.get", "receipts.create", "receipts.update", "deposits.list", "deposits.get", "deposits.create", "deposits.update", "invoices.list", "invoices.get", "invoices.create", "invoices.update", "purchaseOrders.list", "purchaseOrders.get", "purchaseOrders.create", "purchaseOrders.update", "purchaseInvoices.list", "purchaseInvoices.get", "purchaseInvoices.create", "purchaseInvoices.update", "vendorCreditMemos.list", "vendorCreditMemos.get", "vendorCreditMemos.create", "vendorCreditMemos.update", "vendorPayments.list", "vendorPayments.get", "vendorPayments.create", "vendorPayments.update", "checks.list", "checks.get", "checks.create", "checks.update", "accounts.list", "accounts.get", "accounts.create", "accounts.update", "journalEntries.list", "journalEntries.get", "journalEntries.create", "journalEntries.update", "departments.list", "departments.get", "departments.create", "departments.update", "taxCodes.list", "taxCodes.get", "taxCodes.create", "taxCodes.update", "taxAgencies.list", "taxAgencies.get", "taxAgencies.create", "taxAgencies.update", "bankAccounts.list", "bankAccounts.get", "bankAccounts.create", "bankAccounts.update", "bankTransactions.list", "bankTransactions.get", "bankTransactions.create", "bankTransactions.update", "bankReconciliations.list", "bankReconciliations.get", "bankReconciliations.create", "bankReconciliations.update", "jobs.list", "jobs.get", "jobs.create", "jobs.update", "phases.list", "phases.get", "phases.create", "phases.update", "costCodes.list", "costCodes.get", "costCodes.create", "costCodes.update", "changeOrders.list", "changeOrders.get", "changeOrders.create", "changeOrders.update", "fixedAssets.list", "fixedAssets.get", "fixedAssets.create", "fixedAssets.update", "attachments.list", "attachments.get", "attachments.create", "attachments.update", "reports.list", "reports.get", "nativeResources.list", "nativeResources.get" };

    private static readonly IReadOnlyDictionary<string, IReadOnlyCollection<string>> OperationsByCapability = new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.Ordinal)
    {
        ["company:read"] = new[] { "company.get" },
        ["customers:read"] = new[] { "customers.list", "customers.get" },
        ["customers:write"] = new[] { "customers.create", "customers.update" },
        ["customerContacts:read"] = new[] { "customerContacts.list", "customerContacts.get" },
        ["customerContacts:write"] = new[] { "customerContacts.create", "customerContacts.update" },
        ["customerAddresses:read"] = new[] { "customerAddresses.list", "customerAddresses.get" },
        ["customerAddresses:write"] = new[] { "customerAddresses.create", "customerAddresses.update" },
        ["vendors:read"] = new[] { "vendors.list", "vendors.get" },
        ["vendors:write"] = new[] { "vendors.create", "vendors.update" },
        ["vendorContacts:read"] = new[] { "vendorContacts.list", "vendorContacts.get" },
        ["vendorContacts:write"] = new[] { "vendorContacts.create", "vendorContacts.update" },
        ["vendorAddresses:read"] = new[] { "vendorAddresses.list", "vendorAddresses.get" },
        ["vendorAddresses:write"] = new[] { "vendorAddresses.create", "vendorAddresses.update" },
        ["items:read"] = new[] { "items.list", "items.get" },
        ["items:write"] = new[] { "items.create", "items.update" },
        ["itemCategories:read"] = new[] { "itemCategories.list", "itemCategories.get" },
        ["itemCategories:write"] = new[] { "itemCategories.create", "itemCategories.update" },
        ["itemPrices:read"] = new[] { "itemPrices.list", "itemPrices.get" },
        ["itemPrices:write"] = new[] { "itemPrices.create", "itemPrices.update" },
        ["inventoryAdjustments:read"] = new[] { "inventoryAdjustments.list", "inventoryAdjustments.get" },
        ["inventoryAdjustments:write"] = new[] { "inventoryAdjustments.create", "inventoryAdjustments.update" },
        ["inventoryTransactions:read"] = new[] { "inventoryTransactions.list", "inventoryTransactions.get" },
        ["inventoryTransactions:write"] = new[] { "inventoryTransactions.create", "inventoryTransactions.update" },
        ["quotes:read"] = new[] { "quotes.list", "quotes.get" },
        ["quotes:write"] = new[] { "quotes.create", "quotes.update" },
        ["proposals:read"] = new[] { "proposals.list", "proposals.get" },
        ["proposals:write"] = new[] { "proposals.create", "proposals.update" },
        ["salesOrders:read"] = new[] { "salesOrders.list", "salesOrders.get" },
        ["salesOrders:write"] = new[] { "salesOrders.create", "salesOrders.update" },
        ["salesInvoices:read"] = new[] { "salesInvoices.list", "salesInvoices.get" },
        ["salesInvoices:write"] = new[] { "salesInvoices.create", "salesInvoices.update" },
        ["invoices:read"] = new[] { "invoices.list", "invoices.get" },
        ["invoices:write"] = new[] { "invoices.create", "invoices.update" },
        ["salesCreditMemos:read"] = new[] { "salesCreditMemos.list", "salesCreditMemos.get" },
        ["salesCreditMemos:write"] = new[] { "salesCreditMemos.create", "salesCreditMemos.update" },
        ["receipts:read"] = new[] { "receipts.list", "receipts.get" },
        ["receipts:write"] = new[] { "receipts.create", "receipts.update" },
        ["deposits:read"] = new[] { "deposits.list", "deposits.get" },
        ["deposits:write"] = new[] { "deposits.create", "deposits.update" },
        ["purchaseOrders:read"] = new[] { "purchaseOrders.list", "purchaseOrders.get" },
        ["purchaseOrders:write"] = new[] { "purchaseOrders.create", "purchaseOrders.update" },
        ["purchaseInvoices:read"] = new[] { "purchaseInvoices.list", "purchaseInvoices.get" },
        ["purchaseInvoices:write"] = new[] { "purchaseInvoices.create", "purchaseInvoices.update" },
        ["vendorCreditMemos:read"] = new[] { "vendorCreditMemos.list", "vendorCreditMemos.get" },
        ["vendorCreditMemos:write"] = new[] { "vendorCreditMemos.create", "vendorCreditMemos.update" },
        ["vendorPayments:read"] = new[] { "vendorPayments.list", "vendorPayments.get" },
        ["vendorPayments:write"] = new[] { "vendorPayments.create", "vendorPayments.update" },
        ["checks:read"] = new[] { "checks.list", "checks.get" },
        ["checks:write"] = new[] { "checks.create", "checks.update" },
        ["accounts:read"] = new[] { "accounts.list", "accounts.get" },
        ["accounts:write"] = new[] { "accounts.create", "accounts.update" },
        ["journalEntries:read"] = new[] { "journalEntries.list", "journalEntries.get" },
        ["journalEntries:write"] = new[] { "journalEntries.create", "journalEntries.update" },
        ["departments:read"] = new[] { "departments.list", "departments.get" },
        ["departments:write"] = new[] { "departments.create", "departments.update" },
        ["taxCodes:read"] = new[] { "taxCodes.list", "taxCodes.get" },
        ["taxCodes:write"] = new[] { "taxCodes.create", "taxCodes.update" },
        ["taxAgencies:read"] = new[] { "taxAgencies.list", "taxAgencies.get" },
        ["taxAgencies:write"] = new[] { "taxAgencies.create", "taxAgencies.update" },
        ["bankAccounts:read"] = new[] { "bankAccounts.list", "bankAccounts.get" },
        ["bankAccounts:write"] = new[] { "bankAccounts.create", "bankAccounts.update" },
        ["bankTransactions:read"] = new[] { "bankTransactions.list", "bankTransactions.get" },
        ["bankTransactions:write"] = new[] { "bankTransactions.create", "bankTransactions.update" },
        ["bankReconciliations:read"] = new[] { "bankReconciliations.list", "bankReconciliations.get" },
        ["bankReconciliations:write"] = new[] { "bankReconciliations.create", "bankReconciliations.update" },
        ["jobs:read"] = new[] { "jobs.list", "jobs.get" },
        ["jobs:write"] = new[] { "jobs.create", "jobs.update" },
        ["phases:read"] = new[] { "phases.list", "phases.get" },
        ["phases:write"] = new[] { "phases.create", "phases.update" },
        ["costCodes:read"] = new[] { "costCodes.list", "costCodes.get" },
        ["costCodes:write"] = new[] { "costCodes.create", "costCodes.update" },
        ["changeOrders:read"] = new[] { "changeOrders.list", "changeOrders.get" },
        ["changeOrders:write"] = new[] { "changeOrders.create", "changeOrders.update" },
        ["fixedAssets:read"] = new[] { "fixedAssets.list", "fixedAssets.get" },
        ["fixedAssets:write"] = new[] { "fixedAssets.create", "fixedAssets.update" },
        ["attachments:read"] = new[] { "attachments.list", "attachments.get" },
        ["attachments:write"] = new[] { "attachments.create", "attachments.update" },
        ["reports:read"] = new[] { "reports.list", "reports.get" },
        ["nativeResources:read"] = new[] { "nativeResources.list", "nativeResources.get" }
    };
}
