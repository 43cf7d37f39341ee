/*
 * Pairs a saved company connection with a SageResource for a snapshot request.
 */
using RensaRia.Connector.Common;

namespace RensaRia.Connector.Diagnostics;

internal sealed record LocalSnapshotRequestDto(SavedCompany Connection, SageResource Resource);
