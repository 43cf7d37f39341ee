// Stand-in for the US edition SDK's transactions: sales documents (quotes, proposals, orders,
// invoices, credit memos) with sales lines, purchase documents with purchase lines, customer and
// vendor money movements, and journal entries with lines that must balance.
namespace Sage.Peachtree.API
{
    /// <summary>A blank reference number gets the next number of its type when saved.</summary>
    public abstract class Transaction : Entity
    {
        public string ReferenceNumber { get => Get<string>(); set => Set(value); }
        public DateTime Date { get => Get<DateTime>(); set => Set(value); }

        internal override void OnCreate() => Date = DateTime.Today;

        internal override void OnSave()
        {
            if (!string.IsNullOrWhiteSpace(ReferenceNumber)) return;
            var numbers = Owner.Store.Rows(GetType()).Select(row => row.TryGetValue("ReferenceNumber", out var number) && int.TryParse(number as string, out var value) ? value : 0);
            ReferenceNumber = (numbers.DefaultIfEmpty(0).Max() + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public abstract class SalesDocument : Transaction
    {
        public EntityReference<Customer> CustomerReference { get => Get<EntityReference<Customer>>(); set => Set(value); }
        public string CustomerNote { get => Get<string>(); set => Set(value); }
        public decimal SalesTaxAmount { get => Get<decimal>(); set => Set(value); }
        public decimal Amount => Lines.Sum(line => line.Amount) + SalesTaxAmount;

        protected ObjectList<SalesLine> Lines => Children<SalesLine>("Lines");

        public SalesLine AddSalesLine() => Lines.Add();

        public override void Validate() => Require(CustomerReference, "Customer");
    }

    public sealed class SalesLine : DataObject
    {
        public EntityReference<InventoryItem> InventoryItemReference { get => Get<EntityReference<InventoryItem>>(); set => Set(value); }
        public EntityReference<Account> AccountReference { get => Get<EntityReference<Account>>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public decimal Quantity { get => Get<decimal>(); set => Set(value); }
        public decimal UnitPrice { get => Get<decimal>(); set => Set(value); }
        public decimal Amount { get => Get<decimal>(); set => Set(value); }
        public short SalesTaxType { get => Get<short>(); set => Set(value); }
    }

    public sealed class SalesQuote : SalesDocument { public ObjectList<SalesLine> SalesLines => Lines; }
    public sealed class Proposal : SalesDocument { public ObjectList<SalesLine> SalesLines => Lines; }
    public sealed class SalesOrder : SalesDocument { public ObjectList<SalesLine> SalesLines => Lines; }
    public sealed class CreditMemo : SalesDocument { public ObjectList<SalesLine> SalesLines => Lines; }

    public sealed class SalesInvoice : SalesDocument
    {
        public ObjectList<SalesLine> ApplyToSalesLines => Lines;
        public DateTime DateDue { get => Get<DateTime>(); set => Set(value); }
        public string CustomerPurchaseOrderNumber { get => Get<string>(); set => Set(value); }
        public string InternalNote { get => Get<string>(); set => Set(value); }
        public Contact ShipToContact { get => Get<Contact>(); set => Set(value); }
        public bool IsPosted => Get<bool>();

        /// <summary>Without a due date the invoice is due after the customer's terms (30 days without terms).</summary>
        internal override void OnSave()
        {
            base.OnSave();
            if (DateDue == default) DateDue = Date.AddDays(CustomerReference.Load(Owner).Terms?.DueDays ?? 30);
        }
    }

    public abstract class PurchaseDocument : Transaction
    {
        public EntityReference<Vendor> VendorReference { get => Get<EntityReference<Vendor>>(); set => Set(value); }
        public string Note { get => Get<string>(); set => Set(value); }
        public decimal Amount => PurchaseLines.Sum(line => line.Amount);
        public ObjectList<PurchaseLine> PurchaseLines => Children<PurchaseLine>();

        public PurchaseLine AddPurchaseLine() => PurchaseLines.Add();

        public override void Validate() => Require(VendorReference, "Vendor");
    }

    public sealed class PurchaseLine : DataObject
    {
        public EntityReference<InventoryItem> InventoryItemReference { get => Get<EntityReference<InventoryItem>>(); set => Set(value); }
        public EntityReference<Account> AccountReference { get => Get<EntityReference<Account>>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public decimal Quantity { get => Get<decimal>(); set => Set(value); }
        public decimal UnitPrice { get => Get<decimal>(); set => Set(value); }
        public decimal Amount { get => Get<decimal>(); set => Set(value); }
    }

    public sealed class PurchaseOrder : PurchaseDocument { }
    public sealed class PurchaseInvoice : PurchaseDocument { }
    public sealed class VendorCreditMemo : PurchaseDocument { }

    public abstract class CustomerMoney : Transaction
    {
        public EntityReference<Customer> CustomerReference { get => Get<EntityReference<Customer>>(); set => Set(value); }
        public decimal Amount { get => Get<decimal>(); set => Set(value); }
        public string Memo { get => Get<string>(); set => Set(value); }

        public override void Validate() => Require(CustomerReference, "Customer");
    }

    public sealed class Receipt : CustomerMoney { }
    public sealed class AdvanceReceipt : CustomerMoney { }
    public sealed class CustomerPayment : CustomerMoney { }

    public abstract class VendorMoney : Transaction
    {
        public EntityReference<Vendor> VendorReference { get => Get<EntityReference<Vendor>>(); set => Set(value); }
        public decimal Amount { get => Get<decimal>(); set => Set(value); }
        public string Memo { get => Get<string>(); set => Set(value); }

        public override void Validate() => Require(VendorReference, "Vendor");
    }

    public sealed class Payment : VendorMoney { }
    public sealed class AdvancePayment : VendorMoney { }
    public sealed class VendorReceipt : VendorMoney { }

    public sealed class JournalEntry : Transaction
    {
        public string Memo { get => Get<string>(); set => Set(value); }
        public ObjectList<JournalLine> JournalLines => Children<JournalLine>();

        public JournalLine AddJournalLine() => JournalLines.Add();

        /// <summary>Debits are positive amounts and credits negative ones; together they must come to zero.</summary>
        public override void Validate()
        {
            if (JournalLines.Sum(line => line.Amount) != 0) throw new ValidationException("Journal entry debits and credits do not balance.");
            foreach (var line in JournalLines) Require(line.AccountReference, "Account");
        }
    }

    public sealed class JournalLine : DataObject
    {
        public EntityReference<Account> AccountReference { get => Get<EntityReference<Account>>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public decimal Amount { get => Get<decimal>(); set => Set(value); }
    }
}
