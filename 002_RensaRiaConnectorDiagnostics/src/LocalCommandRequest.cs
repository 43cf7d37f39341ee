using RensaRia.Adapter.Abstractions.Generated;
using RensaRia.Connector.Common;

namespace RensaRia.Connector.Diagnostics;

/// <summary>
/// Pairs a saved company connection with the command to run against it.
/// </summary>
internal sealed record LocalCommandRequest(SavedCompany Connection, CommandRequestEnvelope Command);
