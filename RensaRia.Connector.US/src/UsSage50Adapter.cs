/*
 * Runs US Sage 50 connector commands against an SDK session. It maps native customers, items,
 * invoices and company data to neutral records, and turns connector failures into integration
 * errors. ExecuteAsync checks that the command targets this region and connector type, then picks
 * a handler by operation name. Each handler checks its payload before ExecuteWithSession validates
 * the runtime and opens a session for that one call; the session is disposed when the handler's
 * lambda returns. The typed "us.*" operations and "info.get" go through IUsResourceSession and get
 * their own status mapping. ReadSnapshot reads a company stamp, scans resource records twice and
 * reads the stamp again, so it returns a snapshot only when nothing changed in between.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RensaRia.Adapter.Abstractions;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.US;

/// <summary>
/// Every handler runs synchronously on the calling thread. Results are wrapped in completed tasks,
/// so nothing here awaits the SDK.
/// </summary>
internal sealed class UsSage50Adapter : ISageRegionAdapter
{
    private readonly IUsSdkRuntime _runtime;
    private readonly ILogger<UsSage50Adapter> _logger;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The same instance
    /// deserializes create payloads and serializes every success payload, so request and response
    /// casing stay consistent.
    /// </summary>
    private readonly JsonSerializerOptions _serializerOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Declared as fixed lists only; dispatch does not consult them, and the switch in ExecuteAsync
    /// decides what runs.
    /// </summary>
    public IReadOnlyCollection<string> Capabilities { get; } =
    ["company:read", "customers:read", "customers:write", "items:read", "invoices:read", "invoices:write"];

    /// <summary>
    /// Each of these fifteen names has a matching case in the ExecuteAsync switch; any other name
    /// falls through to the unknown-operation failure.
    /// </summary>
    public IReadOnlyCollection<string> SupportedOperations { get; } =
    [
        "company.get",
        "info.get",
        "us.list",
        "us.get",
        "us.create",
        "us.update",
        "us.delete",
        "customers.list",
        "customers.get",
        "customers.create",
        "items.list",
        "items.get",
        "invoices.list",
        "invoices.get",
        "invoices.create"
    ];

    public UsSage50Adapter(IUsSdkRuntime runtime, ILogger<UsSage50Adapter> logger)
    {
        _runtime = runtime;
        _logger = logger;
    }

    /// <summary>
    /// Comes from the same constant that ValidateCommandTarget compares incoming commands against.
    /// </summary>
    public string ConnectorType => UsConnectorHostValidator.ExpectedConnectorType;

    public SageRegion Region => SageRegion.US;

    /// <summary>
    /// Routes a command envelope to its handler. Handler results pass through unchanged; thrown
    /// exceptions are turned into failure results here, so no exception escapes to the caller.
    /// </summary>
    public Task<ExecutionResult> ExecuteAsync(global::RensaRia.Adapter.Abstractions.Generated.CommandRequestEnvelope command, CancellationToken cancellationToken)
    {
        try
        {
            // A mismatched target fails before any session work, and the failure carries no
            // correlation id.
            if (ValidateCommandTarget(command) is { } validationError)
            {
                return Task.FromResult(Failure(validationError, null));
            }

            // For the "us.*" cases, ReadResourceCommand runs before ExecuteResource, so a bad
            // resource payload throws InvalidResourceData without opening a session and is then
            // mapped by ResourceFailure to a 400 VALIDATION_ERROR.
            ExecutionResult result = command.Operation switch
            {
                "info.get" => GetResourceInfo(cancellationToken),
                "us.list" => ExecuteResource(new UsResourceExecutionDto(UsAction.List, ReadResourceCommand(command.Payload)), cancellationToken),
                "us.get" => ExecuteResource(new UsResourceExecutionDto(UsAction.Get, ReadResourceCommand(command.Payload)), cancellationToken),
                "us.create" => ExecuteResource(new UsResourceExecutionDto(UsAction.Create, ReadResourceCommand(command.Payload)), cancellationToken),
                "us.update" => ExecuteResource(new UsResourceExecutionDto(UsAction.Update, ReadResourceCommand(command.Payload)), cancellationToken),
                "us.delete" => ExecuteResource(new UsResourceExecutionDto(UsAction.Delete, ReadResourceCommand(command.Payload)), cancellationToken),
                "company.get" => GetCompany(cancellationToken),
                "customers.list" => ListCustomers(command.Payload, cancellationToken),
                "customers.get" => GetCustomer(command.Payload, cancellationToken),
                "customers.create" => CreateCustomer(command.Payload, cancellationToken),
                "items.list" => ListItems(command.Payload, cancellationToken),
                "items.get" => GetItem(command.Payload, cancellationToken),
                "invoices.list" => ListInvoices(command.Payload, cancellationToken),
                "invoices.get" => GetInvoice(command.Payload, cancellationToken),
                "invoices.create" => CreateInvoice(command.Payload, cancellationToken),
                _ => Failure($"Unknown operation: {command.Operation}", null)
            };

            return Task.FromResult(result);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return Task.FromResult(Failure("Operation canceled.", command.CorrelationId));
        }
        catch (UsConnectorException ex)
        {
            _logger.LogError(ex, "US adapter operation {Operation} failed.", command.Operation);
            // Typed resource operations and "info.get" get per-code statuses from ResourceFailure.
            // Every other operation gets either a 404 for ResourceNotFound or a 400 with
            // FormatUsError's message.
            if (command.Operation.StartsWith("us.", StringComparison.Ordinal) || command.Operation == "info.get")
            {
                return Task.FromResult(ResourceFailure(ex, command.CorrelationId));
            }

            if (ex.Code == UsFailureCode.ResourceNotFound)
            {
                return Task.FromResult(NotFoundFailure(ex.Detail ?? "Resource not found.", command.CorrelationId));
            }

            return Task.FromResult(Failure(FormatUsError(ex), command.CorrelationId));
        }
        catch (Exception ex)
        {
            // This also catches the ArgumentException thrown by ReadOffset and an
            // OverflowException from the checked limit-plus-offset sum. Both become 400 failures
            // that carry the exception message.
            _logger.LogError(ex, "Unexpected US adapter failure while handling {Operation}.", command.Operation);
            return Task.FromResult(Failure(ex.Message, command.CorrelationId));
        }
    }

    /// <summary>
    /// Paging is done in the adapter, since the session is only given a count. For limit 10 and
    /// offset 20 it asks for 30 records, skips 20 and returns at most 10. Limit and offset are read
    /// before the session opens, so a bad offset fails without touching the runtime.
    /// </summary>
    private ExecutionResult ListCustomers(JsonElement? payload, CancellationToken cancellationToken)
    {
        int? limit = ReadLimit(payload);
        int offset = ReadOffset(payload);
        return ExecuteWithSession(cancellationToken, session =>
        {
            // The checked context turns an int overflow, such as a limit near int.MaxValue plus
            // offset, into an exception instead of a negative count. With no limit the whole list
            // is scanned.
            int? scanLimit = limit is null ? null : checked(limit.Value + offset);
            IReadOnlyList<UsCustomer> customers = session.ListCustomers(scanLimit, cancellationToken);
            // The index passed is the absolute position, not the page position. A record at
            // position 20 with no AccountRef and no Name therefore gets "sage50-us-customer-21" on
            // every page that contains it.
            List<NeutralCustomer> mapped = customers.Skip(offset)
                .Select((customer, index) => MapCustomer(customer, index + offset))
                .ToList();
            // Customer mapping has no diagnostics, so the failure count is fixed at zero.
            LogListCounts("customers", "CustomerFactory.List", customers.Count, mapped.Count, 0);
            return Success(new { data = mapped, count = mapped.Count });
        });
    }

    /// <summary>
    /// An absent, null or blank id fails before any session is opened. A null return from the
    /// session becomes a 404, without a correlation id.
    /// </summary>
    private ExecutionResult GetCustomer(JsonElement? payload, CancellationToken cancellationToken)
    {
        string? id = ReadRequiredId(payload);
        if (string.IsNullOrWhiteSpace(id))
        {
            return Failure("customers.get requires payload.id.", null);
        }

        return ExecuteWithSession(cancellationToken, session =>
        {
            UsCustomer? customer = session.GetCustomer(id, cancellationToken);
            return customer is null
                ? NotFoundFailure($"Customer not found: {id}", null)
                : Success(MapCustomer(customer, 0));
        });
    }

    /// <summary>
    /// Uses the same limit-plus-offset scan and absolute-index numbering as ListCustomers, with
    /// "sage50-us-item-N" as the fallback id.
    /// </summary>
    private ExecutionResult ListItems(JsonElement? payload, CancellationToken cancellationToken)
    {
        int? limit = ReadLimit(payload);
        int offset = ReadOffset(payload);
        return ExecuteWithSession(cancellationToken, session =>
        {
            int? scanLimit = limit is null ? null : checked(limit.Value + offset);
            IReadOnlyList<UsItem> items = session.ListItems(scanLimit, cancellationToken);
            List<NeutralItem> mapped = items.Skip(offset)
                .Select((item, index) => MapItem(item, index + offset))
                .ToList();
            LogListCounts("items", "InventoryItemFactory.List", items.Count, mapped.Count, 0);
            return Success(new { data = mapped, count = mapped.Count });
        });
    }

    /// <summary>
    /// Same flow as GetCustomer: a blank id fails early, and a null item becomes a 404.
    /// </summary>
    private ExecutionResult GetItem(JsonElement? payload, CancellationToken cancellationToken)
    {
        string? id = ReadRequiredId(payload);
        if (string.IsNullOrWhiteSpace(id))
        {
            return Failure("items.get requires payload.id.", null);
        }

        return ExecuteWithSession(cancellationToken, session =>
        {
            UsItem? item = session.GetItem(id, cancellationToken);
            return item is null
                ? NotFoundFailure($"Item not found: {id}", null)
                : Success(MapItem(item, 0));
        });
    }

    /// <summary>
    /// Offset is not read here; the limit goes straight to the session and the session's own order
    /// is kept.
    /// </summary>
    private ExecutionResult ListInvoices(JsonElement? payload, CancellationToken cancellationToken)
    {
        int? limit = ReadLimit(payload);
        return ExecuteWithSession(cancellationToken, session =>
        {
            UsInvoiceListResult listResult = session.ListInvoices(limit, cancellationToken);
            // The list call returns one diagnostics list for the whole call, and every invoice in
            // the result carries that same list.
            List<NeutralAdapterDiagnostic> diagnostics = listResult.Diagnostics.Select(MapDiagnostic).ToList();
            List<NeutralInvoice> invoices = listResult.Invoices
                .Select((invoice, index) => MapInvoice(invoice, index, diagnostics))
                .ToList();

            // Unlike customers and items, the native object name comes from the session's result,
            // and the failure count is the number of unsuccessful diagnostics.
            LogListCounts(
                "invoices",
                listResult.SourceObject,
                listResult.Invoices.Count,
                invoices.Count,
                listResult.Diagnostics.Count(diagnostic => !diagnostic.Success));
            return Success(new { data = invoices, count = invoices.Count });
        });
    }

    /// <summary>
    /// A null result and a result with a null Invoice both count as not found. Only this path
    /// includes invoice lines in the mapped invoice.
    /// </summary>
    private ExecutionResult GetInvoice(JsonElement? payload, CancellationToken cancellationToken)
    {
        string? id = ReadRequiredId(payload);
        if (string.IsNullOrWhiteSpace(id))
        {
            return Failure("invoices.get requires payload.id.", null);
        }

        return ExecuteWithSession(cancellationToken, session =>
        {
            UsInvoiceGetResult? invoiceResult = session.GetInvoice(id, cancellationToken);
            if (invoiceResult?.Invoice is null)
            {
                return NotFoundFailure($"Invoice not found: {id}", null);
            }

            List<NeutralAdapterDiagnostic> diagnostics = invoiceResult.Diagnostics.Select(MapDiagnostic).ToList();
            return Success(MapInvoice(invoiceResult.Invoice, 0, diagnostics, invoiceResult.Lines));
        });
    }

    /// <summary>
    /// Takes no payload; the company is read from whichever company the session opened.
    /// </summary>
    private ExecutionResult GetCompany(CancellationToken cancellationToken)
    {
        return ExecuteWithSession(cancellationToken, session =>
        {
            UsCompany company = session.GetCompany(cancellationToken);
            return Success(MapCompany(company));
        });
    }

    /// <summary>
    /// A payload that is absent or is JSON null becomes a null request and gets the "requires a
    /// payload object" failure. Malformed JSON gets the parse message instead. All checks run
    /// before a session is opened.
    /// </summary>
    private ExecutionResult CreateCustomer(JsonElement? payload, CancellationToken cancellationToken)
    {
        NeutralCustomerCreateRequest? request;
        try
        {
            request = payload is { } value
                ? JsonSerializer.Deserialize<NeutralCustomerCreateRequest>(value, _serializerOptions)
                : null;
        }
        catch (JsonException ex)
        {
            return Failure($"Invalid customers.create payload: {ex.Message}", null);
        }

        if (request is null)
        {
            return Failure("customers.create requires a payload object.", null);
        }

        // The account reference is the first non-blank of code, customerNumber and externalId, and
        // the name falls back to displayName. That is why both checks run on the mapped request,
        // not the raw one.
        UsCustomerCreateRequest nativeRequest = MapCustomerCreateRequest(request);
        if (string.IsNullOrWhiteSpace(nativeRequest.AccountRef))
        {
            return Failure("customers.create requires payload.code, payload.customerNumber, or payload.externalId.", null);
        }

        if (string.IsNullOrWhiteSpace(nativeRequest.Name))
        {
            return Failure("customers.create requires payload.name.", null);
        }

        return ExecuteWithSession(cancellationToken, session =>
        {
            UsCustomerCreateResult result = session.CreateCustomer(nativeRequest, cancellationToken);
            return Success(MapCreatedCustomer(result));
        });
    }

    /// <summary>
    /// The customer id and at least one line are required before a session opens. Line contents
    /// themselves are not checked here.
    /// </summary>
    private ExecutionResult CreateInvoice(JsonElement? payload, CancellationToken cancellationToken)
    {
        NeutralInvoiceCreateRequest? request;
        try
        {
            request = payload is { } value
                ? JsonSerializer.Deserialize<NeutralInvoiceCreateRequest>(value, _serializerOptions)
                : null;
        }
        catch (JsonException ex)
        {
            return Failure($"Invalid invoices.create payload: {ex.Message}", null);
        }

        if (request is null)
        {
            return Failure("invoices.create requires a payload object.", null);
        }

        if (string.IsNullOrWhiteSpace(request.CustomerId))
        {
            return Failure("invoices.create requires payload.customerId.", null);
        }

        if (request.Lines is null || request.Lines.Count == 0)
        {
            return Failure("invoices.create requires at least one line item.", null);
        }

        return ExecuteWithSession(cancellationToken, session =>
        {
            // Mapping happens inside the session lambda, so a date that fails to parse becomes a
            // null date rather than an error.
            UsInvoiceCreateRequest nativeRequest = MapCreateRequest(request);
            UsInvoiceCreateResult result = session.CreateInvoice(nativeRequest, cancellationToken);
            // The echoed invoice is built mostly from the request, because the create result
            // supplies only the reference and diagnostics.
            return Success(MapCreatedInvoice(result, request));
        });
    }

    /// <summary>
    /// The environment is validated on every call. A validation failure without a code is reported
    /// as MissingSdkRuntime and thrown for ExecuteAsync to map. The session is disposed as soon as
    /// the action returns or throws, so callers must finish all reads and serialize inside the
    /// action; the handlers call ToList and Success inside for this reason.
    /// </summary>
    private ExecutionResult ExecuteWithSession(CancellationToken cancellationToken, Func<IUsSdkSession, ExecutionResult> action)
    {
        UsEnvironmentValidationResult validation = _runtime.ValidateEnvironment();
        if (!validation.IsValid)
        {
            throw new UsConnectorException(validation.FailureCode ?? UsFailureCode.MissingSdkRuntime, validation.Detail);
        }

        using var session = _runtime.CreateSession(cancellationToken);
        return action(session);
    }

    /// <summary>
    /// Writes one structured information entry per list call, with the raw and mapped counts side
    /// by side.
    /// </summary>
    private void LogListCounts(
        string resource,
        string nativeObjectName,
        int rawCount,
        int mappedCount,
        int mappingFailureCount)
    {
        _logger.LogInformation(
            "Sage 50 list mapping counts: resource={Resource}, nativeObjectName={NativeObjectName}, rawCount={RawCount}, mappedCount={MappedCount}, mappingFailureCount={MappingFailureCount}",
            resource,
            nativeObjectName,
            rawCount,
            mappedCount,
            mappingFailureCount);
    }

    /// <summary>
    /// Returns null when the payload is absent, is not a JSON object or has no "limit" property. A
    /// number outside int range also fails TryGetInt32 and means no limit.
    /// </summary>
    private static int? ReadLimit(JsonElement? payload)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } value || !value.TryGetProperty("limit", out JsonElement limit))
        {
            return null;
        }

        // Only a positive whole number becomes a limit. Zero, negatives, fractional numbers and
        // values that are not numbers mean no limit at all.
        return limit.ValueKind == JsonValueKind.Number && limit.TryGetInt32(out int parsed) && parsed > 0 ? parsed : null;
    }

    /// <summary>
    /// Reads the payload twice: the first pass only rejects a present offset that is not a whole
    /// int in 0 to 1,000,000, and the second pass returns it. An absent offset or non-object
    /// payload gives 0. Offset 2.5 or 1000001 throws ArgumentException, which ExecuteAsync turns
    /// into a 400.
    /// </summary>
    private static int ReadOffset(JsonElement? payload)
    {
        if (payload is { ValueKind: JsonValueKind.Object } value &&
            value.TryGetProperty("offset", out JsonElement offset) &&
            (!offset.TryGetInt32(out int parsed) || parsed < 0 || parsed > 1_000_000))
        {
            throw new ArgumentException("offset must be an integer between 0 and 1000000.");
        }

        return payload is { ValueKind: JsonValueKind.Object } objectValue &&
            objectValue.TryGetProperty("offset", out JsonElement offsetValue) &&
            offsetValue.TryGetInt32(out int result)
            ? result
            : 0;
    }

    /// <summary>
    /// Returns the id's JSON text. A string id comes back unchanged and a number such as 42 becomes
    /// "42". A missing id or JSON null gives null, and callers treat null or blank as absent.
    /// </summary>
    private static string? ReadRequiredId(JsonElement? payload)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } value ||
            !value.TryGetProperty("id", out JsonElement id) ||
            id.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return id.ToString();
    }

    /// <summary>
    /// Marks every diagnostic with source "adapter". Successful ones become "info" and the others
    /// "warning"; when no error text is present, a success message is built from the object name.
    /// </summary>
    private static NeutralAdapterDiagnostic MapDiagnostic(UsRuntimeDiagnostic diagnostic)
    {
        return new NeutralAdapterDiagnostic(
            "adapter",
            diagnostic.ObjectName,
            diagnostic.Error ?? $"{diagnostic.ObjectName} mapping succeeded.",
            diagnostic.Success ? "info" : "warning");
    }

    /// <summary>
    /// The id falls back from native id to company name and then to a fixed literal, so it is never
    /// null or blank.
    /// </summary>
    private static NeutralCompany MapCompany(UsCompany company)
    {
        string id = FirstNonEmpty(company.NativeId, company.CompanyName) ?? "sage50-us-company";

        return new NeutralCompany(
            id,
            "sage50_company",
            null,
            null,
            null,
            new NeutralResourceSource("sage50-us", company.NativeId),
            company.CompanyName,
            null,
            company.Country,
            company.Currency,
            company.FiscalYearStart);
    }

    /// <summary>
    /// The id falls back from AccountRef to Name to a one-based positional id; index 0 gives
    /// "sage50-us-customer-1". The name fills two consecutive fields, and the customer number falls
    /// back to AccountRef.
    /// </summary>
    private static NeutralCustomer MapCustomer(UsCustomer customer, int index)
    {
        string id = FirstNonEmpty(customer.AccountRef, customer.Name) ?? $"sage50-us-customer-{index + 1}";

        return new NeutralCustomer(
            id,
            "sage50_customer",
            null,
            null,
            null,
            new NeutralResourceSource("sage50-us", customer.AccountRef),
            customer.AccountRef,
            customer.Name,
            customer.Name,
            customer.Email,
            customer.Telephone,
            customer.Status,
            customer.Address is null ? null : new NeutralAddress(
                customer.Address.Line1,
                customer.Address.Line2,
                customer.Address.Line3,
                customer.Address.Line4,
                customer.Address.Postcode,
                customer.Address.Line5),
            customer.CustomerNumber ?? customer.AccountRef,
            customer.Balance);
    }

    /// <summary>
    /// Uses the stock code, then description, then "sage50-us-item-{index + 1}" as id. The
    /// description fills two consecutive fields.
    /// </summary>
    private static NeutralItem MapItem(UsItem item, int index)
    {
        string id = FirstNonEmpty(item.StockCode, item.Description) ?? $"sage50-us-item-{index + 1}";

        return new NeutralItem(
            id,
            "sage50_item",
            null,
            null,
            null,
            new NeutralResourceSource("sage50-us", item.StockCode),
            item.StockCode,
            item.Description,
            item.Description,
            null,
            item.QuantityInStock,
            item.SalesPrice,
            item.CostPrice,
            item.UnitOfSale);
    }

    /// <summary>
    /// List results have no lines, so an empty line list is passed.
    /// </summary>
    private static NeutralInvoice MapInvoice(UsInvoice invoice, int index, IReadOnlyList<NeutralAdapterDiagnostic> diagnostics)
    {
        return MapInvoice(invoice, index, diagnostics, Array.Empty<UsInvoiceLine>());
    }

    private static NeutralInvoice MapInvoice(
        UsInvoice invoice,
        int index,
        IReadOnlyList<NeutralAdapterDiagnostic> diagnostics,
        IReadOnlyList<UsInvoiceLine> lines)
    {
        // The display number and reference fields reuse the transaction number, falling back to
        // the reference, without the positional fallback the id has.
        string id = FirstNonEmpty(invoice.TransactionNumber, invoice.Reference) ?? $"sage50-us-invoice-{index + 1}";
        // Total is null only when both parts are null; otherwise a missing part counts as zero.
        // For example, net 100 and tax null give 100.
        decimal? total = invoice.NetAmount is null && invoice.TaxAmount is null
            ? null
            : (invoice.NetAmount ?? 0) + (invoice.TaxAmount ?? 0);

        return new NeutralInvoice(
            id,
            "sage50_invoice",
            null,
            null,
            null,
            new NeutralResourceSource("sage50-us", invoice.TransactionNumber),
            FirstNonEmpty(invoice.TransactionNumber, invoice.Reference),
            invoice.Status,
            invoice.Date,
            invoice.DueDate,
            null,
            invoice.NetAmount,
            invoice.TaxAmount,
            total,
            invoice.AccountRef,
            FirstNonEmpty(invoice.TransactionNumber, invoice.Reference),
            lines.Select(MapInvoiceLine).ToList(),
            diagnostics);
    }

    private static NeutralInvoiceLine MapInvoiceLine(UsInvoiceLine line)
    {
        return new NeutralInvoiceLine(
            line.LineId,
            line.StockCode,
            line.AccountRef,
            line.Description,
            line.Quantity,
            line.UnitPrice,
            line.NetAmount);
    }

    /// <summary>
    /// With no invoice reference, document number or external id, the id contains a new Guid, so
    /// repeated calls give different ids.
    /// </summary>
    private static NeutralInvoice MapCreatedInvoice(UsInvoiceCreateResult result, NeutralInvoiceCreateRequest request)
    {
        string id = FirstNonEmpty(result.InvoiceReference, request.DocumentNumber, request.ExternalId) ?? $"sage50-us-created-{Guid.NewGuid():N}";
        // A line's amount wins. Otherwise quantity (default 1) times unit price (default 0) is
        // used: a line with quantity 2 and price 5 adds 10, and one with amount 7 adds 7. With tax
        // 3 the total is 20.
        decimal? netAmount = request.Lines?.Sum(line => line.Amount ?? (line.Quantity ?? 1m) * (line.UnitPrice ?? 0m));
        decimal? total = netAmount is null && request.TaxAmount is null
            ? null
            : (netAmount ?? 0) + (request.TaxAmount ?? 0);

        return new NeutralInvoice(
            id,
            "sage50_invoice",
            null,
            null,
            null,
            new NeutralResourceSource("sage50-us", result.InvoiceReference),
            result.InvoiceReference,
            null,
            request.TransactionDate,
            null,
            null,
            netAmount,
            request.TaxAmount,
            total,
            request.CustomerId,
            result.InvoiceReference,
            request.Lines?.Select(MapCreateLine).ToList() ?? [],
            result.Diagnostics.Select(MapDiagnostic).ToList());
    }

    /// <summary>
    /// Uses the returned AccountRef directly as id, with no fallback. Status and balance are left
    /// null because the create result does not supply them here.
    /// </summary>
    private static NeutralCustomer MapCreatedCustomer(UsCustomerCreateResult result)
    {
        return new NeutralCustomer(
            result.AccountRef,
            "sage50_customer",
            null,
            null,
            null,
            new NeutralResourceSource("sage50-us", result.AccountRef),
            result.AccountRef,
            result.Name,
            result.Name,
            result.Email,
            result.Telephone,
            null,
            result.Address is null ? null : new NeutralAddress(
                result.Address.Line1,
                result.Address.Line2,
                result.Address.Line3,
                result.Address.Line4,
                result.Address.Postcode,
                result.Address.Line5),
            result.CustomerNumber,
            null,
            result.Diagnostics.Select(MapDiagnostic).ToList());
    }

    /// <summary>
    /// Echoes the request line as given; quantity and price are not defaulted here as they are in
    /// the net-amount sum.
    /// </summary>
    private static NeutralInvoiceLine MapCreateLine(NeutralInvoiceCreateLine line)
    {
        return new NeutralInvoiceLine(
            line.LineId,
            line.ItemId,
            line.AccountId,
            line.Description,
            line.Quantity,
            line.UnitPrice,
            line.Amount);
    }

    /// <summary>
    /// The line amount is sent as both NetAmount and FullNetAmount, and a missing date string
    /// becomes a null date.
    /// </summary>
    private static UsInvoiceCreateRequest MapCreateRequest(NeutralInvoiceCreateRequest request)
    {
        return new UsInvoiceCreateRequest
        {
            AccountRef = request.CustomerId,
            Date = ParseDate(request.TransactionDate),
            Reference = request.DocumentNumber,
            ExternalReference = request.ExternalId,
            Items = request.Lines?.Select(line => new UsInvoiceCreateLine
            {
                StockCode = line.ItemId,
                Description = line.Description,
                NominalCode = line.AccountId,
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                NetAmount = line.Amount,
                FullNetAmount = line.Amount
            }).ToList()
        };
    }

    /// <summary>
    /// The address is built positionally from line1, line2, city, region, country and postal code,
    /// in that order, so the UsAddress constructor's parameter order decides what each value
    /// becomes.
    /// </summary>
    private static UsCustomerCreateRequest MapCustomerCreateRequest(NeutralCustomerCreateRequest request)
    {
        return new UsCustomerCreateRequest
        {
            AccountRef = FirstNonEmpty(request.Code, request.CustomerNumber, request.ExternalId),
            CustomerNumber = request.CustomerNumber,
            Name = FirstNonEmpty(request.Name, request.DisplayName),
            Telephone = request.Phone,
            Email = request.Email,
            Address = request.Address is null ? null : new UsAddress(
                request.Address.Line1,
                request.Address.Line2,
                request.Address.City,
                request.Address.Region,
                request.Address.Country,
                request.Address.PostalCode)
        };
    }

    /// <summary>
    /// DateTime.TryParse uses the current culture, so ambiguous dates such as 03/04 depend on the
    /// host's settings. Null or unparseable input gives null, and the time of day is dropped.
    /// </summary>
    private static DateTime? ParseDate(string? value)
    {
        return DateTime.TryParse(value, out DateTime parsed) ? parsed.Date : null;
    }

    /// <summary>
    /// Blank and whitespace-only values are skipped, and the winner is returned untrimmed. If every
    /// value is blank the result is null.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Both comparisons ignore case, so "us" matches the expected region when its letters match.
    /// Returns an error message, or null when the command fits this connector.
    /// </summary>
    private static string? ValidateCommandTarget(global::RensaRia.Adapter.Abstractions.Generated.CommandRequestEnvelope command)
    {
        if (!string.Equals(command.Region, UsConnectorHostValidator.ExpectedRegion, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(command.ConnectorType, UsConnectorHostValidator.ExpectedConnectorType, StringComparison.OrdinalIgnoreCase))
        {
            return $"Connector.US cannot handle commands for region '{command.Region}' and connector type '{command.ConnectorType}'.";
        }

        return null;
    }

    /// <summary>
    /// Serializes with the camelCase web options, so response fields appear as data and count.
    /// </summary>
    private ExecutionResult Success(object payload)
    {
        return new ExecutionResult(true, JsonSerializer.SerializeToElement(payload, _serializerOptions), null);
    }

    /// <summary>
    /// Every generic failure uses the code CONNECTOR_COMMAND_FAILED with status 400, whatever
    /// caused it.
    /// </summary>
    private static ExecutionResult Failure(string error, string? correlationId = null)
    {
        return new ExecutionResult(false, null, CreateIntegrationError(error, correlationId));
    }

    /// <summary>
    /// Same shape as the generic failure but with RESOURCE_NOT_FOUND and status 404.
    /// </summary>
    private static ExecutionResult NotFoundFailure(string error, string? correlationId = null)
    {
        return new ExecutionResult(
            false,
            null,
            new global::RensaRia.Adapter.Abstractions.Generated.IntegrationError(
                error,
                null,
                "integration_execution_error",
                "RESOURCE_NOT_FOUND",
                404,
                null,
                null,
                false,
                correlationId,
                new Dictionary<string, JsonElement>()));
    }

    private static global::RensaRia.Adapter.Abstractions.Generated.IntegrationError CreateIntegrationError(string message, string? correlationId)
    {
        return new global::RensaRia.Adapter.Abstractions.Generated.IntegrationError(
            message,
            null,
            "integration_execution_error",
            "CONNECTOR_COMMAND_FAILED",
            400,
            null,
            null,
            false,
            correlationId,
            new Dictionary<string, JsonElement>());
    }

    /// <summary>
    /// Turns each known failure code into a message, appending Detail only when it is not blank.
    /// Codes not listed fall back to the exception's own message.
    /// </summary>
    private static string FormatUsError(UsConnectorException exception)
    {
        return exception.Code switch
        {
            UsFailureCode.MissingApplicationId => "Sage 50 US application ID is not configured.",
            UsFailureCode.MissingSdkRuntime => string.IsNullOrWhiteSpace(exception.Detail)
                ? "Sage 50 US SDK/runtime is unavailable for this connector host."
                : $"Sage 50 US SDK/runtime is unavailable for this connector host. {exception.Detail}",
            UsFailureCode.UnsupportedRuntime => string.IsNullOrWhiteSpace(exception.Detail)
                ? "Sage 50 US runtime is unsupported in the current host. Use a Windows x86 host or the approved US bridge."
                : $"Sage 50 US runtime is unsupported in the current host. {exception.Detail}",
            UsFailureCode.CompanyNotFound => $"Configured Sage 50 US company was not found: {exception.Detail}",
            UsFailureCode.AmbiguousCompanyMatch => $"Configured Sage 50 US company matched multiple companies: {exception.Detail}",
            UsFailureCode.AuthorizationPending => "Sage 50 US access is pending approval. Approve the application in Sage and retry.",
            UsFailureCode.AuthorizationDenied => "Sage 50 US access was denied for this application.",
            UsFailureCode.CompanyLocked => "Sage 50 US company is locked or temporarily unavailable.",
            UsFailureCode.CustomerNotFound => $"Customer not found for invoices.create: {exception.Detail}",
            UsFailureCode.CustomerSaveFailed => string.IsNullOrWhiteSpace(exception.Detail) ? "Sage 50 US customer save failed." : exception.Detail!,
            UsFailureCode.InvoiceSaveFailed => string.IsNullOrWhiteSpace(exception.Detail) ? "Sage 50 US invoice save failed." : exception.Detail!,
            _ => exception.Message
        };
    }

    /// <summary>
    /// Unknown properties in a resource command make deserialization throw. UsResource values are
    /// read through WireEnumConverter instead of the default enum handling.
    /// </summary>
    private static readonly JsonSerializerOptions ResourceJson = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        Converters = { new WireEnumConverter<UsResource>() }
    };

    /// <summary>
    /// An absent payload, a JSON null or an unknown property all surface as UsConnectorException
    /// with InvalidResourceData, which ResourceFailure maps to 400 VALIDATION_ERROR.
    /// </summary>
    private static UsResourceCommandDto ReadResourceCommand(JsonElement? payload)
    {
        try
        {
            return (payload.HasValue ? JsonSerializer.Deserialize<UsResourceCommandDto>(payload.Value, ResourceJson) : null)
                ?? throw new JsonException("A resource command is required.");
        }
        catch (JsonException ex)
        {
            throw new UsConnectorException(UsFailureCode.InvalidResourceData, ex.Message);
        }
    }

    /// <summary>
    /// The info payload comes from the typed resource session, so sessions without typed support
    /// fail here.
    /// </summary>
    private ExecutionResult GetResourceInfo(CancellationToken cancellationToken)
        => ExecuteWithSession(cancellationToken, session => Success(ResourceSession(session).GetInfo(cancellationToken)));

    private ExecutionResult ExecuteResource(UsResourceExecutionDto request, CancellationToken cancellationToken)
        => ExecuteWithSession(cancellationToken, session => Success(ResourceSession(session).ExecuteResource(request, cancellationToken)));

    /// <summary>
    /// A session that does not implement the typed interface raises UnsupportedRuntime.
    /// ResourceFailure has no case for that code, so the client sees 503 SAGE_SDK_UNAVAILABLE.
    /// </summary>
    private static IUsResourceSession ResourceSession(IUsSdkSession session)
        => session as IUsResourceSession ?? throw new UsConnectorException(
            UsFailureCode.UnsupportedRuntime,
            "Typed US resources require the installed public SDK runtime.");

    /// <summary>
    /// Picks an error code and HTTP status for each failure code. For example, ResourceExists gives
    /// 409 RESOURCE_EXISTS, and any unlisted code becomes 503 SAGE_SDK_UNAVAILABLE. The message
    /// still comes from FormatUsError.
    /// </summary>
    private static ExecutionResult ResourceFailure(UsConnectorException exception, string? correlationId)
    {
        var mapped = exception.Code switch
        {
            UsFailureCode.ResourceNotFound => ("RESOURCE_NOT_FOUND", 404),
            UsFailureCode.InvalidResourceData => ("VALIDATION_ERROR", 400),
            UsFailureCode.ResourceExists => ("RESOURCE_EXISTS", 409),
            UsFailureCode.ReadOnlyResource => ("OPERATION_NOT_SUPPORTED", 400),
            UsFailureCode.SaveNotAllowed => ("SAVE_NOT_ALLOWED", 409),
            UsFailureCode.DeleteNotAllowed => ("DELETE_NOT_ALLOWED", 409),
            UsFailureCode.OutcomeUnknown => ("OUTCOME_UNKNOWN", 409),
            UsFailureCode.AuthorizationDenied => ("SAGE_AUTHORIZATION_DENIED", 403),
            UsFailureCode.CompanyLocked => ("COMPANY_LOCKED", 409),
            UsFailureCode.RuntimeTimeout => ("CONNECTOR_TIMEOUT", 504),
            _ => ("SAGE_SDK_UNAVAILABLE", 503)
        };
        return new ExecutionResult(
            false, null,
            new global::RensaRia.Adapter.Abstractions.Generated.IntegrationError(
                FormatUsError(exception), null, "integration_execution_error", mapped.Item1, mapped.Item2,
                null, null, false, correlationId, new Dictionary<string, JsonElement>()));
    }

    /// <summary>
    /// Runs outside ExecuteAsync, so its exceptions go straight to the caller instead of becoming
    /// failure results. One session is opened and used for both stamp reads and both scans.
    /// </summary>
    public ResourceSnapshotDto ReadSnapshot(UsSnapshotRequestDto request)
    {
        // An enum value outside the defined members, such as one cast from an integer, is rejected
        // before any runtime work.
        if (!Enum.IsDefined(request.Resource))
        {
            throw new ArgumentException("Unknown US resource.");
        }
        request.CancellationToken.ThrowIfCancellationRequested();
        UsEnvironmentValidationResult validation = _runtime.ValidateEnvironment();
        if (!validation.IsValid)
        {
            throw new UsConnectorException(validation.FailureCode ?? UsFailureCode.MissingSdkRuntime, validation.Detail);
        }

        using var session = _runtime.CreateSession(request.CancellationToken);
        IUsResourceSession resources = ResourceSession(session);

        // Reads the company identity and SDK schema identity. It requires a non-empty company
        // Guid, a company schema version, edition "sage50-us", and non-blank apiVersion and
        // schemaVersion. A missing info property makes GetProperty throw rather than return null.
        UsSnapshotStampDto ReadStamp()
        {
            request.CancellationToken.ThrowIfCancellationRequested();
            UsCompany company = session.GetCompany(request.CancellationToken);
            JsonElement info = resources.GetInfo(request.CancellationToken);
            if (company.CompanyGuid is null ||
                company.CompanyGuid == Guid.Empty ||
                string.IsNullOrWhiteSpace(company.CompanySchemaVersion) ||
                info.GetProperty("edition").GetString() != "sage50-us")
            {
                throw new InvalidDataException("Sage returned no public company identity or schema.");
            }
            string apiVersion = info.GetProperty("apiVersion").GetString() ?? "";
            string schemaVersion = info.GetProperty("schemaVersion").GetString() ?? "";
            if (string.IsNullOrWhiteSpace(apiVersion) || string.IsNullOrWhiteSpace(schemaVersion))
            {
                throw new InvalidDataException("Sage returned no SDK schema identity.");
            }
            return new UsSnapshotStampDto(
                company.CompanyGuid.Value,
                company.CompanySchemaVersion,
                apiVersion,
                schemaVersion);
        }
        // Builds an ordinal-sorted map from each record's id, in lowercase "D" Guid form, to a
        // hash of the record's JSON. The sorted order makes two scans compare entry by entry.
        SortedDictionary<string, string> Scan()
        {
            SortedDictionary<string, string> values = new(StringComparer.Ordinal);
            request.CancellationToken.ThrowIfCancellationRequested();
            JsonElement page = resources.ReadSnapshotRecords(request);
            // A page that is not an object, lacks a "data" array or has more than 100,000 rows is
            // rejected whole.
            if (page.ValueKind != JsonValueKind.Object ||
                !page.TryGetProperty("data", out JsonElement rows) ||
                rows.ValueKind != JsonValueKind.Array ||
                rows.GetArrayLength() > 100_000)
            {
                throw new InvalidDataException("Sage returned an invalid or oversized snapshot.");
            }
            foreach (JsonElement row in rows.EnumerateArray())
            {
                request.CancellationToken.ThrowIfCancellationRequested();
                // A row needs a string id in hyphenated "D" Guid form that is not the empty Guid.
                // A repeated id makes TryAdd return false, so two rows sharing an id throw here.
                if (row.ValueKind != JsonValueKind.Object ||
                    !row.TryGetProperty("id", out JsonElement idElement) ||
                    idElement.ValueKind != JsonValueKind.String ||
                    !Guid.TryParseExact(idElement.GetString(), "D", out Guid id) ||
                    id == Guid.Empty ||
                    !values.TryAdd(id.ToString("D"), RecordHash.Of(row)))
                {
                    throw new InvalidDataException("Snapshot contains an invalid or duplicate record identity.");
                }
            }
            return values;
        }

        // The stamp is read before and after two full scans. Any change in a record id or hash, or
        // in the stamp, rejects the result, and the caller must repeat the whole scan.
        UsSnapshotStampDto stamp = ReadStamp();
        SortedDictionary<string, string> first = Scan();
        SortedDictionary<string, string> second = Scan();
        if (!first.SequenceEqual(second) || ReadStamp() != stamp)
        {
            throw new InvalidDataException("Sage changed during the scan; retry the complete scan.");
        }

        // The snapshot id is "sage50-us:" plus the company Guid, and the version joins the three
        // schema strings with "|". The records come from the second scan, which equals the first
        // at this point.
        return new ResourceSnapshotDto(
            $"sage50-us:{stamp.CompanyId:D}",
            string.Join('|', stamp.CompanySchemaVersion, stamp.ApiVersion, stamp.SchemaVersion),
            second,
            0L);
    }
}
