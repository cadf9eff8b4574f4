/*
 * Maps resource package names to resolved paths and versions through PackageVersion; the default
 * path uses a name taken from StringResources.
 */
using App.Text;

namespace Core
{
    internal static class ModelFactory
    {
        internal const string ResourceBundleName = "BRAMETO.BodyNet_Resources";

        internal static string GetDefaultResourcePath()
        {
            return GetResourcePath(StringResources.GetString0());
        }

        internal static string GetResourcePath(string name)
        {
            return PackageVersion.ResolveVersionedPackage(name);
        }

        internal static int GetResourceVersion(string name)
        {
            return PackageVersion.GetPackageVersionOrLog(name);
        }
    }
}
