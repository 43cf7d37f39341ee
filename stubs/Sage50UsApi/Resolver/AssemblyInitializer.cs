// Stand-in for the US edition SDK's resolver (Sage.Peachtree.API.Resolver.dll): Initialize lets the
// process find the SDK's assemblies in the folder this resolver was loaded from.
using System.Reflection;

namespace Sage.Peachtree.API.Resolver
{
    public static class AssemblyInitializer
    {
        public static void Initialize()
        {
            var folder = Path.GetDirectoryName(typeof(AssemblyInitializer).Assembly.Location);
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var file = Path.Combine(folder, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
        }
    }
}
