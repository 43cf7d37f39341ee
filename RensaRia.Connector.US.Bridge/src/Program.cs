/*
 * Reads the whole of standard input as one request, deserializes it into a BridgeRequest, runs
 * Execute on it and writes a success or failure result, returning exit code 0 or 1. CreateSession
 * loads the Sage 50 US API assemblies by reflection from an absolute directory and returns a new
 * PeachtreeSession. ReadAuthorization maps a result's string form onto AuthorizationResult,
 * falling back to Denied.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace RensaRia.Connector.US.Bridge
{
    internal static partial class Program
    {
        private const string ApiPrefix = "Sage.Peachtree.API.";

        [STAThread]
        private static int Main()
        {
            try
            {
                // Both encodings are UTF-8 without a byte-order mark.
                Console.InputEncoding = new UTF8Encoding(false);
                Console.OutputEncoding = new UTF8Encoding(false);
                var input = Console.In.ReadToEnd();
                var request = Serializer.Deserialize<BridgeRequest>(input);
                // A null deserialization result gets its own failure code, distinct from the
                // unexpected-failure path.
                if (request == null) { WriteFailure("MissingRequest", "Bridge request payload is required."); return 1; }
                WriteSuccess(Execute(request));
                return 0;
            }
            catch (BridgeException ex) { WriteFailure(ex.Code, ex.Message); return 1; }
            catch (Exception ex) { var root = RootException(ex); WriteFailure("UnexpectedBridgeFailure", root.GetType().Name + ": " + root.Message); return 1; }
        }

        private static object CreateSession(string apiDirectory)
        {
            if (string.IsNullOrWhiteSpace(apiDirectory) || !Path.IsPathRooted(apiDirectory)) throw new BridgeException("MissingSdkRuntime", "Sage 50 US API directory must be an absolute path.");
            // For "C:\Sage\API\", the trimmed path's parent is "C:\Sage", so the sibling
            // "C:\Sage\System" is prepended to PATH when it exists.
            var legacyDirectory = Path.Combine(Path.GetDirectoryName(apiDirectory.TrimEnd(Path.DirectorySeparatorChar)), "System");
            if (Directory.Exists(legacyDirectory)) Environment.SetEnvironmentVariable("PATH", legacyDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var resolver = Assembly.LoadFrom(Path.Combine(apiDirectory, "Sage.Peachtree.API.Resolver.dll"));
            var initializer = resolver.GetType("Sage.Peachtree.API.Resolver.AssemblyInitializer", true);
            // The resolver is initialized before Sage.Peachtree.API.dll is loaded.
            initializer.GetMethod("Initialize", Type.EmptyTypes).Invoke(null, null);
            var api = Assembly.LoadFrom(Path.Combine(apiDirectory, "Sage.Peachtree.API.dll"));
            var sessionType = api.GetType("Sage.Peachtree.API.PeachtreeSession", true);
            return Activator.CreateInstance(sessionType);
        }

        private static AuthorizationResult ReadAuthorization(object result)
        {
            AuthorizationResult value;
            // Enum.TryParse also accepts numeric strings such as "99", so IsDefined sends
            // undefined values to Denied.
            return Enum.TryParse(result.ToString(), out value) && Enum.IsDefined(typeof(AuthorizationResult), value) ? value : AuthorizationResult.Denied;
        }
    }
}
