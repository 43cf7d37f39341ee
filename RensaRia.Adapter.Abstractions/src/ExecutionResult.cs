using System.Text.Json;
using RensaRia.Adapter.Abstractions.Generated;

namespace RensaRia.Adapter.Abstractions;

/// <summary>
/// Success/failure result of an adapter execution.
/// Successful results carry an <see cref="JsonElement"/> payload; failures
/// carry the generated <see cref="IntegrationError"/> envelope type.
/// </summary>
public sealed record ExecutionResult(
    bool Success,
    JsonElement? Payload,
    IntegrationError? Error);
