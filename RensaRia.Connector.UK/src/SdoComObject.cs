/*
 * Releases COM runtime callable wrappers and skips null or non-COM objects. The ref overload also
 * clears the caller's variable, so a released wrapper cannot be used again through it.
 */
using System.Runtime.InteropServices;

namespace RensaRia.Connector.UK;

internal static class SdoComObject
{
    public static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.ReleaseComObject(comObject);
        }
    }

    public static void Release(ref object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.ReleaseComObject(comObject);
        }

        comObject = null;
    }
}
