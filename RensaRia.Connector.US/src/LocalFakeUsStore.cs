/*
 * Seeds a small company with three customers, three items and two posted invoices, then serves
 * reads and creates against those lists. Every public method holds _gate for its whole body, so a
 * create's check-then-add cannot interleave with another call. Lookups go through SameId, list
 * calls return trimmed copies made by Take, and CreateInvoice checks its input before it draws the
 * next number from _lastInvoiceNumber and stores the header in _invoices and the lines in _lines
 * under that number. The public methods match IUsSdkSession's calls, minus the cancellation
 * tokens.
 */
using System.Globalization;

namespace RensaRia.Connector.US;

/// <summary>
/// The in-memory company that fake mode serves. One runtime shares one store across its sessions,
/// so every call takes the lock. Ids match ignoring case; lists are never null.
/// </summary>
internal sealed class LocalFakeUsStore
{
    private const string InvoiceObject = "SalesInvoice";
    private readonly object _gate = new();
    /// <summary>
    /// Its Currency becomes the currency of every customer that CreateCustomer adds.
    /// </summary>
    private readonly UsCompany _company = new("RensaRia Demo Supply (fake)", "fake-us-company", "US", "USD", "2026-01-01");
    private readonly List<UsCustomer> _customers =
    [
        new("ALDRIDGE", "C-1001", "Aldridge Hardware", "Dana Aldridge", "555-0101", "dana@aldridge.example", "Active", "USD", 1250.00m, 5000m,
            new UsAddress("12 Main Street", null, "Springfield", "IL", "US", "62701")),
        new("BROOKSIDE", "C-1002", "Brookside Landscaping", "Lee Brook", "555-0102", "lee@brookside.example", "Active", "USD", 0m, 2500m,
            new UsAddress("400 River Road", "Suite 2", "Portland", "OR", "US", "97201")),
        new("CEDARWOOD", "C-1003", "Cedarwood Homes", null, "555-0103", null, "Inactive", "USD", 310.50m, null,
            new UsAddress("9 Cedar Lane", null, "Austin", "TX", "US", "73301"))
    ];
    private readonly List<UsItem> _items =
    [
        new("HOSE-50", "Garden hose, 50 ft", "Watering", "40000", "Each", 29.99m, 14.20m, 120m, 1),
        new("RAKE-STL", "Steel leaf rake", "Tools", "40000", "Each", 18.50m, 8.75m, 64m, 1),
        new("SEED-GRS", "Grass seed, 10 lb", "Seed", "40100", "Bag", 42.00m, 21.00m, 35m, 1)
    ];
    private readonly List<UsInvoice> _invoices =
    [
        new("10001", InvoiceObject, "2026-03-02", "2026-04-01", "posted", "ALDRIDGE", "40000", "Spring stock", "PO-7781", 1250.00m, 0m),
        new("10002", InvoiceObject, "2026-03-09", "2026-04-08", "posted", "CEDARWOOD", "40100", "Seed order", "PO-7790", 310.50m, 0m)
    ];
    /// <summary>
    /// Lines are keyed by the invoice's TransactionNumber, ignoring case, which is how GetInvoice
    /// finds them; an invoice with no entry here shows no lines.
    /// </summary>
    private readonly Dictionary<string, List<UsInvoiceLine>> _lines = new(StringComparer.OrdinalIgnoreCase)
    {
        ["10001"] = [new("1", "HOSE-50", "40000", "Garden hose, 50 ft", 25m, 29.99m, 749.75m), new("2", "RAKE-STL", "40000", "Steel leaf rake", 27m, 18.55m, 500.25m)],
        ["10002"] = [new("1", "SEED-GRS", "40100", "Grass seed, 10 lb", 7m, 42.00m, 294.00m), new("2", null!, "40100", "Delivery", 1m, 16.50m, 16.50m)]
    };
    /// <summary>
    /// Starts at the highest seeded invoice number, so the first invoice created gets "10003".
    /// </summary>
    private int _lastInvoiceNumber = 10002;

    public UsCompany GetCompany()
    {
        lock (_gate) return _company;
    }

    public IReadOnlyList<UsCustomer> ListCustomers(int? limit)
    {
        // Take copies the list, so a caller never sees rows added after the call, though the rows
        // themselves are the stored ones.
        lock (_gate) return Take(_customers, limit);
    }

    public UsCustomer? GetCustomer(string? id)
    {
        lock (_gate) return FindCustomer(id);
    }

    public UsCustomerCreateResult CreateCustomer(UsCustomerCreateRequest request)
    {
        lock (_gate)
        {
            // Duplicates are found by AccountRef ignoring case, so "aldridge" is refused as a copy
            // of "ALDRIDGE".
            if (FindCustomer(request.AccountRef) is not null)
            {
                throw new UsConnectorException(UsFailureCode.CustomerSaveFailed, $"Customer already exists: {request.AccountRef}");
            }

            // CustomerNumber falls back to the account ref. A new customer starts Active, with a
            // zero balance, no contact and no credit limit.
            var customer = new UsCustomer(request.AccountRef!, request.CustomerNumber ?? request.AccountRef!, request.Name, null,
                request.Telephone, request.Email, "Active", _company.Currency, 0m, null, request.Address);
            _customers.Add(customer);
            return new UsCustomerCreateResult("Customer", customer.AccountRef, customer.CustomerNumber, customer.Name,
                customer.Telephone, customer.Email, customer.Address, [new UsRuntimeDiagnostic("Customer", true)]);
        }
    }

    public IReadOnlyList<UsItem> ListItems(int? limit)
    {
        lock (_gate) return Take(_items, limit);
    }

    public UsItem? GetItem(string? id)
    {
        lock (_gate) return _items.FirstOrDefault(item => SameId(item.StockCode, id));
    }

    public UsInvoiceListResult ListInvoices(int? limit)
    {
        lock (_gate) return new UsInvoiceListResult(InvoiceObject, [new UsRuntimeDiagnostic(InvoiceObject, true)], Take(_invoices, limit));
    }

    public UsInvoiceGetResult GetInvoice(string? id)
    {
        lock (_gate)
        {
            // A null id never matches, so it ends in ResourceNotFound, like an unknown one.
            var invoice = _invoices.FirstOrDefault(candidate => SameId(candidate.TransactionNumber, id))
                ?? throw new UsConnectorException(UsFailureCode.ResourceNotFound, $"Invoice not found: {id}");
            return new UsInvoiceGetResult(InvoiceObject, [new UsRuntimeDiagnostic(InvoiceObject, true)], invoice,
                _lines.TryGetValue(invoice.TransactionNumber, out var lines) ? lines.ToList() : []);
        }
    }

    /// <summary>
    /// Checks the customer and every stock code before anything is stored, so a refused invoice
    /// leaves no trace. A line amount is its net amount, else quantity (default 1) times unit price.
    /// </summary>
    public UsInvoiceCreateResult CreateInvoice(UsInvoiceCreateRequest request)
    {
        lock (_gate)
        {
            // The failure message carries only the account ref, with no other text.
            var customer = FindCustomer(request.AccountRef)
                ?? throw new UsConnectorException(UsFailureCode.CustomerNotFound, request.AccountRef);
            var requested = request.Items ?? [];
            foreach (var line in requested)
            {
                // A blank stock code passes as a free-text line, such as the seeded delivery
                // charge. Any other code must match a stock item, ignoring case, or the whole
                // invoice is refused before anything is stored.
                if (!string.IsNullOrWhiteSpace(line.StockCode) && !_items.Any(item => SameId(item.StockCode, line.StockCode)))
                {
                    throw new UsConnectorException(UsFailureCode.InvoiceSaveFailed, $"Item not found for invoices.create: {line.StockCode}");
                }
            }

            // The counter moves only after every check has passed, so a refused invoice uses up no
            // number.
            var number = (++_lastInvoiceNumber).ToString(CultureInfo.InvariantCulture);
            // Line numbers are 1-based text. The description falls back to the stock code. Net
            // amount is the given NetAmount, else quantity (1 if missing) times unit price (0 if
            // missing). For example, quantity 3 at 18.50 with no net amount gives 55.50, and a
            // line with only a unit price of 29.99 gives 29.99.
            var lines = requested.Select((line, index) => new UsInvoiceLine(
                (index + 1).ToString(CultureInfo.InvariantCulture), line.StockCode!, line.NominalCode!, line.Description ?? line.StockCode!,
                line.Quantity ?? 1m, line.UnitPrice, line.NetAmount ?? (line.Quantity ?? 1m) * (line.UnitPrice ?? 0m))).ToList();
            // Without a request date the local date of today is used, written as yyyy-MM-dd in the
            // invariant culture.
            var date = (request.Date ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A created invoice is unposted and has no due date. Its nominal code comes from the
            // request, else from the first line. The net total is the sum of line amounts. The tax
            // total stays null unless some line gives a tax amount, and then missing amounts count
            // as zero, so taxes of 2.00 and none give 2.00.
            _invoices.Add(new UsInvoice(number, InvoiceObject, date, null!, "unposted", customer.AccountRef,
                request.NominalCode ?? requested.FirstOrDefault()?.NominalCode!, request.Details!, request.Reference!,
                lines.Sum(line => line.NetAmount), requested.Any(line => line.TaxAmount is not null) ? requested.Sum(line => line.TaxAmount ?? 0m) : null));
            _lines[number] = lines;
            return new UsInvoiceCreateResult(InvoiceObject, number, customer.AccountRef, lines.Count, [new UsRuntimeDiagnostic(InvoiceObject, true)]);
        }
    }

    private UsCustomer? FindCustomer(string? id) => _customers.FirstOrDefault(customer => SameId(customer.AccountRef, id));

    /// <summary>
    /// A null id matches nothing, not even a null stored value.
    /// </summary>
    private static bool SameId(string? value, string? id) => id is not null && string.Equals(value, id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null limit returns every row. Zero or a negative limit returns an empty list, because
    /// Enumerable.Take yields nothing for counts below one.
    /// </summary>
    private static List<T> Take<T>(List<T> rows, int? limit) => rows.Take(limit ?? int.MaxValue).ToList();
}
