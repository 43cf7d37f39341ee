/*
 * Records for a snapshot request on one US resource and for a stamp naming the company and its
 * schema and API versions.
 */
using RensaRia.Connector.Common;

namespace RensaRia.Connector.US;

public sealed record UsSnapshotRequestDto(
    UsResource Resource,
    CancellationToken CancellationToken);

internal sealed record UsSnapshotStampDto(
    Guid CompanyId,
    string CompanySchemaVersion,
    string ApiVersion,
    string SchemaVersion);
