/*
 * Records holding the cloud connection API URL, and a browser pairing's code and id.
 */
namespace RensaRia.Connector.Diagnostics;

internal sealed record DesktopCloudConfiguration(string ConnectionApiUrl);
internal sealed record BrowserPairingResult(string PairingCode, string PairingId);
