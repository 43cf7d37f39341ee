/*
 * Rejects connector options whose type or region differs from the fixed US values, throwing
 * InvalidOperationException that names the value found.
 */
using System;

namespace RensaRia.Connector.US;

internal static class UsConnectorHostValidator
{
    internal const string ExpectedConnectorType = "sage50-us";
    internal const string ExpectedRegion = "us";

    public static void Validate(RensaRia.Connector.Common.ConnectorOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The comparison is ordinal and ignores case, so "SAGE50-US" passes, while a null type
        // never equals the constant and fails; type is checked before region, so only the first
        // mismatch is reported.
        if (!string.Equals(options.ConnectorType, ExpectedConnectorType, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Connector.US requires Connector:ConnectorType='{ExpectedConnectorType}', but found '{options.ConnectorType}'.");
        }

        if (!string.Equals(options.Region, ExpectedRegion, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Connector.US requires Connector:Region='{ExpectedRegion}', but found '{options.Region}'.");
        }
    }
}
