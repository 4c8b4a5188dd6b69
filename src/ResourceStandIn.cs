// Stand-in for the hiding of the library's own strings: it decodes nothing. Each resource, the
// number id ^ key, gets a neutral name made from that number, the same at every call; only the
// XML declaration's version is the 1.0 that XML itself fixes.
namespace App.Licensing
{
    internal static partial class ResourceAccessor
    {
        internal static partial class LicenseHelper
        {
            internal static partial class LicenseSupport
            {
                internal static string DecodeResource(int id, int key)
                {
                    int resource = id ^ key;
                    return (resource == 1744773476) ? "1.0" : "R" + resource;
                }
                internal static void EnsureResourceResolver()
                {
                }
            }
        }
    }
}
