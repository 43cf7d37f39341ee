using System.Text.Json.Serialization;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// What a setup or pairing code asks for, shown before the user confirms.
/// </summary>
internal sealed record SetupPreviewDto(
    string ProjectName,
    string Name,
    IReadOnlyList<DurableOperation> Operations,
    string ProjectId);

internal sealed record ClaimedConnectionDto(
    string ConnectionId,
    string CompanyId,
    ConnectorEdition Edition);

internal sealed record InspectSetupRequestDto(string SetupCode);

internal sealed record ClaimSetupRequestDto(
    string SetupCode,
    string CompanyId,
    ConnectorEdition Edition);

internal sealed record RefreshDeviceRequestDto(string RefreshToken);

/// <summary>
/// Read through DurableProtocol.Json, which has no converter for it, so it carries its own.
/// </summary>
[JsonConverter(typeof(WireEnumConverter<NativePairingState>))]
internal enum NativePairingState
{
    [WireValue("pending")]
    Pending,
    [WireValue("used")]
    Used,
    [WireValue("expired")]
    Expired
}

[JsonConverter(typeof(WireEnumConverter<NativeDeviceTokenType>))]
internal enum NativeDeviceTokenType
{
    [WireValue("Bearer")]
    Bearer
}
