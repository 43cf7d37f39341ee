/*
 * Pairs a saved company connection with a command request envelope.
 */
using RensaRia.Adapter.Abstractions.Generated;

namespace RensaRia.Connector.Diagnostics;

internal sealed record LocalCommandRequest(SavedCompany Connection, CommandRequestEnvelope Command);
