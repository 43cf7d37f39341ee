// Stand-in for the US edition SDK's open company: Factories hands out one factory per record type,
// and every record type is kept as "<Type>.json" (a JSON array of records) in the company folder,
// read on each Load and written on each Save/Delete, because every bridge call is a new process.
using System.Web.Script.Serialization;

namespace Sage.Peachtree.API
{
    public sealed class Company : IDisposable
    {
        internal Company(string folder)
        {
            Store = new CompanyStore(folder, this);
            Factories = new Factories(this);
        }

        public Factories Factories { get; }

        internal CompanyStore Store { get; }

        /// <summary>
        /// Does nothing in this stub, because each Load, Save and Delete reads or writes the
        /// company files at once and nothing stays open between calls; the SDK's Company closes the
        /// open company when it is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Factories
    {
        private readonly Company _company;

        internal Factories(Company company) => _company = company;

        public EntityFactory<Account> AccountFactory => Make<Account>();
        public EntityFactory<Customer> CustomerFactory => Make<Customer>();
        public EntityFactory<Vendor> VendorFactory => Make<Vendor>();
        public EntityFactory<InventoryItem> InventoryItemFactory => Make<InventoryItem>();
        public EntityFactory<Employee> EmployeeFactory => Make<Employee>();
        public EntityFactory<Job> JobFactory => Make<Job>();
        public EntityFactory<Budget> BudgetFactory => Make<Budget>();
        public EntityFactory<SalesQuote> SalesQuoteFactory => Make<SalesQuote>();
        public EntityFactory<Proposal> ProposalFactory => Make<Proposal>();
        public EntityFactory<SalesOrder> SalesOrderFactory => Make<SalesOrder>();
        public EntityFactory<SalesInvoice> SalesInvoiceFactory => Make<SalesInvoice>();
        public EntityFactory<CreditMemo> CreditMemoFactory => Make<CreditMemo>();
        public EntityFactory<Receipt> ReceiptFactory => Make<Receipt>();
        public EntityFactory<AdvanceReceipt> AdvanceReceiptFactory => Make<AdvanceReceipt>();
        public EntityFactory<Payment> PaymentFactory => Make<Payment>();
        public EntityFactory<AdvancePayment> AdvancePaymentFactory => Make<AdvancePayment>();
        public EntityFactory<CustomerPayment> CustomerPaymentFactory => Make<CustomerPayment>();
        public EntityFactory<VendorReceipt> VendorReceiptFactory => Make<VendorReceipt>();
        public EntityFactory<PurchaseOrder> PurchaseOrderFactory => Make<PurchaseOrder>();
        public EntityFactory<PurchaseInvoice> PurchaseInvoiceFactory => Make<PurchaseInvoice>();
        public EntityFactory<VendorCreditMemo> VendorCreditMemoFactory => Make<VendorCreditMemo>();
        public EntityFactory<JournalEntry> JournalEntryFactory => Make<JournalEntry>();
        public EntityFactory<SalesTaxCode> SalesTaxCodeFactory => Make<SalesTaxCode>();
        public EntityFactory<SalesTaxAgency> SalesTaxAgencyFactory => Make<SalesTaxAgency>();
        public PaymentTermsFactory PaymentTermsFactory => new PaymentTermsFactory(_company);

        private EntityFactory<T> Make<T>() where T : Entity, new() => new EntityFactory<T>(_company);
    }

    public class EntityFactory<T> where T : Entity, new()
    {
        private readonly Company _company;

        internal EntityFactory(Company company) => _company = company;

        public EntityList<T> List() => new EntityList<T>(_company);

        public T Create()
        {
            var entity = new T { Owner = _company };
            entity.Values["Key"] = Guid.NewGuid().ToString("D");
            entity.OnCreate();
            return entity;
        }

        public T Load(EntityReference<T> reference) => _company.Store.Load<T>(reference.Guid);
    }

    /// <summary>Empty until Load reads the company's records of this type.</summary>
    public sealed class EntityList<T> : IEnumerable<T> where T : Entity, new()
    {
        private readonly Company _company;
        private List<T> _items = new List<T>();

        internal EntityList(Company company) => _company = company;

        public void Load() => _items = _company.Store.All<T>().ToList();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class RecordNotFoundException : Exception
    {
        public RecordNotFoundException(string message) : base(message) { }
    }

    public sealed class ValidationException : Exception
    {
        public ValidationException(string message) : base(message) { }
    }

    internal sealed class CompanyStore
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly string _folder;
        private readonly Company _company;

        internal CompanyStore(string folder, Company company)
        {
            _folder = folder;
            _company = company;
        }

        internal List<Dictionary<string, object>> Rows(Type type)
        {
            var path = Path.Combine(_folder, type.Name + ".json");
            return File.Exists(path) ? Json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(path)) : new List<Dictionary<string, object>>();
        }

        internal IEnumerable<T> All<T>() where T : Entity, new() => Rows(typeof(T)).Select(row => new T { Values = row, Owner = _company });

        internal T Load<T>(Guid id) where T : Entity, new()
            => All<T>().FirstOrDefault(entity => entity.KeyGuid == id) ?? throw new RecordNotFoundException(typeof(T).Name + " " + id.ToString("D") + " does not exist.");

        internal bool Writable => (new DirectoryInfo(_folder).Attributes & FileAttributes.ReadOnly) == 0;

        internal bool Exists(Entity entity) => Rows(entity.GetType()).Any(row => KeyOf(row) == entity.KeyGuid);

        internal void Save(Entity entity)
        {
            var rows = Rows(entity.GetType());
            var index = rows.FindIndex(row => KeyOf(row) == entity.KeyGuid);
            if (index < 0) rows.Add(entity.Values); else rows[index] = entity.Values;
            Write(entity.GetType(), rows);
        }

        internal void Delete(Entity entity)
        {
            var rows = Rows(entity.GetType());
            rows.RemoveAll(row => KeyOf(row) == entity.KeyGuid);
            Write(entity.GetType(), rows);
        }

        private void Write(Type type, List<Dictionary<string, object>> rows) => File.WriteAllText(Path.Combine(_folder, type.Name + ".json"), Json.Serialize(rows));

        private static Guid KeyOf(Dictionary<string, object> row) => Guid.Parse((string)row["Key"]);
    }
}
