/*
 * Exception that carries a sign-in failure message.
 */
namespace RensaRia.Connector.Diagnostics;

internal sealed class DesktopSignInException(string message) : Exception(message);
