/*
 * Immutable records describe a company, its customers and the outcome of creating a customer,
 * while a mutable request class holds the fields supplied for that creation; the result repeats
 * those fields and adds an object name and a diagnostics list.
 */
namespace RensaRia.Connector.US;

/// <summary>
/// As a record, two instances are equal when every field matches; the last two parameters may be
/// omitted and then stay null.
/// </summary>
internal sealed record UsCompany(
    string CompanyName,
    string NativeId,
    string Country,
    string Currency,
    string FiscalYearStart,
    Guid? CompanyGuid = null,
    string? CompanySchemaVersion = null);

internal sealed record UsCustomer(
    string AccountRef,
    string CustomerNumber,
    string Name,
    string? ContactName,
    string? Telephone,
    string? Email,
    string Status,
    string Currency,
    decimal? Balance,
    decimal? CreditLimit,
    UsAddress? Address);

internal sealed record UsCustomerCreateResult(
    string ObjectName,
    string AccountRef,
    string CustomerNumber,
    string Name,
    string? Telephone,
    string? Email,
    UsAddress? Address,
    IReadOnlyList<UsRuntimeDiagnostic> Diagnostics);

/// <summary>
/// Unlike the records, this class has setters and compares by reference, so it can be filled in
/// step by step.
/// </summary>
internal sealed class UsCustomerCreateRequest
{
    public string? AccountRef { get; set; }

    public string CustomerNumber { get; set; }

    public string Name { get; set; }

    public string? Telephone { get; set; }

    public string? Email { get; set; }

    public UsAddress? Address { get; set; }
}
