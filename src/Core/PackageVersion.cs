/*
 * Looks up installed package versions through FileManagerSecure. ResolveVersionedPackage removes
 * the last seven characters when the name ends with a resource suffix, queries the version of the
 * base name plus that suffix, and formats the base name and version with a resource template when
 * the version is 1 or more, otherwise returning null.
 */
using App.Text;
using MVR.FileManagementSecure;

namespace Core
{
    internal static class PackageVersion
    {
        internal static string ResolveVersionedPackage(string packageName)
        {
            string baseName = packageName.EndsWith(StringResources.GetString48()) ? packageName.Remove(packageName.Length - 7) : packageName;
            int version = FileManagerSecure.GetPackageVersion(baseName + StringResources.GetString48());
            if (version >= 1)
            {
                return string.Format(StringResources.GetString47(), baseName, version);
            }

            return null;
        }

        internal static int GetPackageVersionOrLog(string packageName)
        {
            int version = FileManagerSecure.GetPackageVersion(packageName);
            // A version below 1 counts as missing: a message is logged, but the value is still
            // returned.
            if (version < 1)
            {
                SuperController.LogMessage(StringResources.GetString50() + packageName);
            }

            return version;
        }
    }
}
