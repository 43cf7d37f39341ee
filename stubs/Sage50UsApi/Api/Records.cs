// Stand-in for the US edition SDK's list records (customers, vendors, items, accounts, employees,
// jobs, budgets, sales tax codes and agencies) and the objects inside them (contacts, addresses,
// phone numbers, price levels, payment terms), with the members the bridge reads and writes.
namespace Sage.Peachtree.API
{
    /// <summary>A list record known by its ID, which must be set and unique within its type.</summary>
    public abstract class CodedEntity : Entity
    {
        public string ID { get => Get<string>(); set => Set(value); }

        public override void Validate()
        {
            if (string.IsNullOrWhiteSpace(ID)) throw new ValidationException(GetType().Name + " ID is required.");
            if (Owner.Store.Rows(GetType()).Any(row => row.TryGetValue("ID", out var id) && string.Equals(id as string, ID, StringComparison.OrdinalIgnoreCase) && Guid.Parse((string)row["Key"]) != KeyGuid))
                throw new ValidationException(GetType().Name + " ID " + ID + " already exists.");
        }
    }

    public sealed class Customer : CodedEntity
    {
        public string Name { get => Get<string>(); set => Set(value); }
        public string AccountNumber { get => Get<string>(); set => Set(value); }
        public string Email { get => Get<string>(); set => Set(value); }
        public bool IsInactive { get => Get<bool>(); set => Set(value); }
        public bool IsProspect { get => Get<bool>(); set => Set(value); }
        public bool UsingPaymentDefaults { get => Get<bool>(); set => Set(value); }
        public Contact BillToContact => Child<Contact>();
        public Contact ShipToContact { get => Get<Contact>(); set => Set(value); }
        public ObjectList<Contact> Contacts => Children<Contact>();
        public ObjectList<PhoneNumber> PhoneNumbers => Children<PhoneNumber>();

        public PaymentTerms Terms
        {
            get => Get<PaymentTerms>();
            set { if (UsingPaymentDefaults) throw new InvalidOperationException("Terms cannot be set while the customer uses the payment defaults."); Set(value); }
        }

        /// <summary>Invoiced amounts less the customer's receipts.</summary>
        public decimal Balance => Owner.Store.All<SalesInvoice>().Where(invoice => invoice.CustomerReference?.Guid == KeyGuid).Sum(invoice => invoice.Amount)
            - Owner.Store.All<Receipt>().Where(receipt => receipt.CustomerReference?.Guid == KeyGuid).Sum(receipt => receipt.Amount);

        public Contact AddContact() => Contacts.Add();

        internal override void OnCreate()
        {
            UsingPaymentDefaults = true;
            PhoneNumbers.Add();
            PhoneNumbers.Add();
        }
    }

    public sealed class Vendor : CodedEntity
    {
        public string Name { get => Get<string>(); set => Set(value); }
        public string Email { get => Get<string>(); set => Set(value); }
        public bool IsInactive { get => Get<bool>(); set => Set(value); }
        public Contact MailToContact => Child<Contact>();
    }

    public sealed class Contact : DataObject
    {
        public string Name { get => Get<string>(); set => Set(value); }
        public string CompanyName { get => Get<string>(); set => Set(value); }
        public Address Address => Child<Address>();
    }

    public sealed class Address : DataObject
    {
        public string Address1 { get => Get<string>(); set => Set(value); }
        public string Address2 { get => Get<string>(); set => Set(value); }
        public string City { get => Get<string>(); set => Set(value); }
        public string State { get => Get<string>(); set => Set(value); }
        public string Zip { get => Get<string>(); set => Set(value); }
        public string Country { get => Get<string>(); set => Set(value); }
    }

    public sealed class PhoneNumber : DataObject
    {
        public string Number { get => Get<string>(); set => Set(value); }
    }

    public enum PaymentTimeFrame { InDays, DayOfNextMonth, EndOfMonth, OnDelivery }

    public sealed class PaymentTerms : DataObject
    {
        public PaymentTimeFrame PaymentTimeFrame => Get<PaymentTimeFrame>();
        public short DueDays => Get<short>();
        public bool UseDiscounts => Get<bool>();
        public short DiscountDays => Get<short>();
        public decimal DiscountPercent => Get<decimal>();
        public decimal CreditLimit => Get<decimal>();
        public bool ChargeInterest => Get<bool>();
    }

    public sealed class PaymentTermsFactory
    {
        private readonly Company _company;

        internal PaymentTermsFactory(Company company) => _company = company;

        public PaymentTerms Create(PaymentTimeFrame paymentTimeFrame, short dueDays, bool useDiscounts, short discountDays, decimal discountPercent, decimal creditLimit, bool chargeInterest)
        {
            if (dueDays < 0 || discountDays < 0 || discountPercent < 0 || discountPercent > 100 || creditLimit < 0) throw new ArgumentOutOfRangeException(nameof(dueDays), "Payment terms need non-negative days and limits and a discount of at most 100 percent.");
            var terms = new PaymentTerms { Owner = _company };
            terms.Values["PaymentTimeFrame"] = (int)paymentTimeFrame;
            terms.Values["DueDays"] = dueDays;
            terms.Values["UseDiscounts"] = useDiscounts;
            terms.Values["DiscountDays"] = discountDays;
            terms.Values["DiscountPercent"] = discountPercent;
            terms.Values["CreditLimit"] = creditLimit;
            terms.Values["ChargeInterest"] = chargeInterest;
            return terms;
        }
    }

    public sealed class InventoryItem : CodedEntity
    {
        public string Description { get => Get<string>(); set => Set(value); }
        public string Category { get => Get<string>(); set => Set(value); }
        public string StockingUnitOfMeasure { get => Get<string>(); set => Set(value); }
        public short SalesTaxType { get => Get<short>(); set => Set(value); }
        public bool IsInactive { get => Get<bool>(); set => Set(value); }
        public ObjectList<PriceLevel> PriceLevels => Children<PriceLevel>();

        /// <summary>The opening quantity plus purchased less sold quantities dated on or before the date.</summary>
        public decimal QuantityOnHand(DateTime date)
            => Get<decimal>("OpeningQuantity")
               + Owner.Store.All<PurchaseInvoice>().Where(invoice => invoice.Date <= date).SelectMany(invoice => invoice.PurchaseLines).Where(line => line.InventoryItemReference?.Guid == KeyGuid).Sum(line => line.Quantity)
               - Owner.Store.All<SalesInvoice>().Where(invoice => invoice.Date <= date).SelectMany(invoice => invoice.ApplyToSalesLines).Where(line => line.InventoryItemReference?.Guid == KeyGuid).Sum(line => line.Quantity);
    }

    public sealed class PriceLevel : DataObject
    {
        public decimal UnitPrice { get => Get<decimal>(); set => Set(value); }
    }

    public sealed class Account : CodedEntity
    {
        public string Description { get => Get<string>(); set => Set(value); }
        public bool IsInactive { get => Get<bool>(); set => Set(value); }
    }

    public sealed class Employee : CodedEntity
    {
        public string Name { get => Get<string>(); set => Set(value); }
        public bool IsInactive { get => Get<bool>(); set => Set(value); }
    }

    public sealed class Job : CodedEntity
    {
        public string Description { get => Get<string>(); set => Set(value); }
        public EntityReference<Customer> CustomerReference { get => Get<EntityReference<Customer>>(); set => Set(value); }
        public bool IsInactive { get => Get<bool>(); set => Set(value); }
    }

    public sealed class Budget : CodedEntity
    {
        public string Description { get => Get<string>(); set => Set(value); }
        public EntityReference<Account> AccountReference { get => Get<EntityReference<Account>>(); set => Set(value); }
        public decimal Amount { get => Get<decimal>(); set => Set(value); }
    }

    public sealed class SalesTaxCode : CodedEntity
    {
        public string Description { get => Get<string>(); set => Set(value); }
        public bool IsInactive { get => Get<bool>(); set => Set(value); }
    }

    public sealed class SalesTaxAgency : CodedEntity
    {
        public string Description { get => Get<string>(); set => Set(value); }
        public decimal Rate { get => Get<decimal>(); set => Set(value); }
    }
}
