/*
 * Holds mutable connector settings. The pairing client reads some of them and, on confirmation,
 * overwrites the account, connection, token, region, type and display name. The socket client
 * builds its address and headers from them, and the message queue takes its capacity from them.
 */
namespace RensaRia.Connector.Common;

public sealed class ConnectorOptions
{
    /// <summary>
    /// Must be an absolute URI, and the socket needs an http, https, ws or wss scheme; both clients
    /// replace its path.
    /// </summary>
    public string BaseUrl { get; set; } = string.Empty;

    public string AccountId { get; set; } = string.Empty;

    public string ConnectionId { get; set; } = string.Empty;

    public string ConnectorToken { get; set; } = string.Empty;

    public string PairingCode { get; set; } = string.Empty;

    public string ConnectorType { get; set; } = string.Empty;

    public string Region { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string SageDataPath { get; set; } = string.Empty;

    public string SageUsername { get; set; } = "manager";

    public string SagePassword { get; set; } = string.Empty;

    public string SageApplicationName { get; set; } = "RensaRia";

    public string SageApplicationId { get; set; } = string.Empty;

    public string SageCompanyName { get; set; } = string.Empty;

    public string UsRuntimeMode { get; set; } = "fail";

    public int? SageSdoMajorVersion { get; set; }

    public string? SdkVersion { get; set; }

    public string? Sage50UsCompanyPath { get; set; }

    public string? Sage50UsBridgePath { get; set; }

    public string? Sage50UsApiDirectory { get; set; }

    public string AppVersion { get; set; } = "0.1.0";

    /// <summary>
    /// Defaults to the machine name; both clients fall back to it again if this value is cleared.
    /// </summary>
    public string MachineId { get; set; } = Environment.MachineName;

    public int HeartbeatIntervalSeconds { get; set; } = 15;

    public int ReconnectDelaySeconds { get; set; } = 5;

    public int PairingPollIntervalSeconds { get; set; } = 2;

    /// <summary>
    /// Bounds ConnectorMessageQueue: producers wait once this many commands are pending.
    /// </summary>
    public int CommandQueueCapacity { get; set; } = 256;
}
