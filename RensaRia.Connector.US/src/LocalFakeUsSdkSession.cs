/*
 * Implements the session interface by handing each call straight to a LocalFakeUsStore supplied at
 * construction, passing arguments and results through unchanged. Each method checks the
 * cancellation token once, before delegating, so cancelling the token after that point does not
 * interrupt the store call.
 */
namespace RensaRia.Connector.US;

internal sealed class LocalFakeUsSdkSession : IUsSdkSession
{
    /// <summary>
    /// Supplied by the caller and held for the session's whole life; it is never replaced.
    /// </summary>
    private readonly LocalFakeUsStore _store;
    public LocalFakeUsSdkSession(LocalFakeUsStore store) => _store = store;
    /// <summary>
    /// A token that is already cancelled throws OperationCanceledException here, and the store is
    /// not touched.
    /// </summary>
    public UsCompany GetCompany(CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return _store.GetCompany(); }
    /// <summary>
    /// The limit passes through as given, including null, so the store decides what null or zero
    /// means.
    /// </summary>
    public IReadOnlyList<UsCustomer> ListCustomers(int? limit, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return _store.ListCustomers(limit); }
    public UsCustomer? GetCustomer(string? id, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return _store.GetCustomer(id); }
    public UsCustomerCreateResult CreateCustomer(UsCustomerCreateRequest request, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return _store.CreateCustomer(request); }
    public IReadOnlyList<UsItem> ListItems(int? limit, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return _store.ListItems(limit); }
    public UsItem? GetItem(string? id, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return _store.GetItem(id); }
    public UsInvoiceListResult ListInvoices(int? limit, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return _store.ListInvoices(limit); }
    public UsInvoiceGetResult GetInvoice(string? id, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return _store.GetInvoice(id); }
    public UsInvoiceCreateResult CreateInvoice(UsInvoiceCreateRequest request, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return _store.CreateInvoice(request); }
    /// <summary>
    /// There is nothing to release, because the session does not own the store, so disposing leaves
    /// the store usable.
    /// </summary>
    public void Dispose() { }
}
