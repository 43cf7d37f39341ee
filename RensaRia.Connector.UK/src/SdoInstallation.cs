/*
 * Describes one discovered SDO installation: its ProgId, versions, architecture and engine file
 * location.
 */
namespace RensaRia.Connector.UK;

public sealed record SdoInstallation(
    string ProgId,
    int MajorVersion,
    Version Version,
    System.Runtime.InteropServices.Architecture Architecture,
    string EnginePath,
    bool EngineExists);
