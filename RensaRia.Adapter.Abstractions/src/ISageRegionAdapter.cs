/*
 * Declares the contract for a regional adapter: it reports its connector type, region, capability
 * strings and supported operation names, and runs one command envelope asynchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RensaRia.Adapter.Abstractions.Generated;

namespace RensaRia.Adapter.Abstractions;

public interface ISageRegionAdapter
{
    string ConnectorType { get; }

    SageRegion Region { get; }

    IReadOnlyCollection<string> Capabilities { get; }

    IReadOnlyCollection<string> SupportedOperations { get; }

    Task<ExecutionResult> ExecuteAsync(CommandRequestEnvelope command, CancellationToken cancellationToken);
}

/// <summary>
/// Only two regions exist, so an adapter reports either US or UK.
/// </summary>
public enum SageRegion
{
    US,
    UK
}
