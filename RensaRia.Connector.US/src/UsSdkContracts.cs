/*
 * Declares the contracts between the connector and its runtimes: the runtime mode, the failure
 * codes, the bridge's operation texts, and the runtime, session and resource-session interfaces. A
 * runtime is first asked to validate its environment. It then creates a session for each unit of
 * work, and that session answers the company, customer, item and invoice calls. Sessions are
 * disposable, so whoever creates one must dispose it.
 */
using System.Text.Json;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.US;

/// <summary>
/// How Connector:UsRuntimeMode selects the runtime: fail (no SDK), fake (in-memory store) or live
/// (the bridge process).
/// </summary>
internal enum UsRuntimeMode
{
    Fail,
    Fake,
    Live
}

/// <summary>
/// The names equal the bridge's error codes, which BridgeUsSdkRuntime matches with Enum.TryParse.
/// </summary>
internal enum UsFailureCode
{
    /// <summary>
    /// Renaming a member breaks the match for the bridge code of the same name.
    /// </summary>
    MissingApplicationId,
    MissingSdkRuntime,
    UnsupportedRuntime,
    RuntimeTimeout,
    CompanyNotFound,
    AmbiguousCompanyMatch,
    AuthorizationPending,
    AuthorizationDenied,
    CompanyLocked,
    CustomerNotFound,
    CustomerSaveFailed,
    InvoiceSaveFailed,
    ResourceNotFound,
    InvalidResourceData,
    ResourceExists,
    ReadOnlyResource,
    SaveNotAllowed,
    DeleteNotAllowed,
    OutcomeUnknown
}

/// <summary>
/// The operation texts the bridge switches on.
/// </summary>
internal enum UsBridgeOperation
{
    /// <summary>
    /// The bridge switches on these texts, so changing a WireValue must be matched on the bridge
    /// side.
    /// </summary>
    [WireValue("info.get")]
    InfoGet,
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
    [WireValue("us.snapshot")]
    UsSnapshot,
    [WireValue("company.get")]
    CompanyGet,
    [WireValue("customers.list")]
    CustomersList,
    [WireValue("customers.get")]
    CustomerGet,
    [WireValue("customers.create")]
    CustomerCreate,
    [WireValue("items.list")]
    ItemsList,
    [WireValue("items.get")]
    ItemGet,
    [WireValue("invoices.list")]
    InvoicesList,
    [WireValue("invoices.get")]
    InvoiceGet,
    [WireValue("invoices.create")]
    InvoiceCreate
}

internal interface IUsSdkRuntime
{
    UsEnvironmentValidationResult ValidateEnvironment();

    /// <summary>
    /// The returned session is IDisposable, and the caller owns its disposal.
    /// </summary>
    IUsSdkSession CreateSession(CancellationToken cancellationToken);
}

internal interface IUsSdkSession : IDisposable
{
    UsCompany GetCompany(CancellationToken cancellationToken);

    IReadOnlyList<UsCustomer> ListCustomers(int? limit, CancellationToken cancellationToken);

    /// <summary>
    /// A missing customer or item comes back as null, while GetInvoice returns a result object; the
    /// fake store throws ResourceNotFound for a missing invoice.
    /// </summary>
    UsCustomer? GetCustomer(string id, CancellationToken cancellationToken);

    UsCustomerCreateResult CreateCustomer(UsCustomerCreateRequest request, CancellationToken cancellationToken);

    IReadOnlyList<UsItem> ListItems(int? limit, CancellationToken cancellationToken);

    UsItem? GetItem(string id, CancellationToken cancellationToken);

    UsInvoiceListResult ListInvoices(int? limit, CancellationToken cancellationToken);

    UsInvoiceGetResult GetInvoice(string id, CancellationToken cancellationToken);

    UsInvoiceCreateResult CreateInvoice(UsInvoiceCreateRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// The typed-resource calls only a session over the installed SDK can answer.
/// </summary>
internal interface IUsResourceSession
{
    JsonElement GetInfo(CancellationToken cancellationToken);

    /// <summary>
    /// This is the only call in these contracts that takes no cancellation token.
    /// </summary>
    JsonElement ReadSnapshotRecords(UsSnapshotRequestDto request);

    JsonElement ExecuteResource(UsResourceExecutionDto request, CancellationToken cancellationToken);
}
