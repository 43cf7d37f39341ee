/*
 * Carries a start-in-tray flag together with the settings store to use.
 */
namespace RensaRia.Connector.Diagnostics;

internal sealed record ConnectorFormRequestDto(bool StartInTray, DesktopSettingsStore SettingsStore);
