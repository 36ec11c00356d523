/*
 * Holds an installed package's identity, target, version and install time, all as strings.
 */
namespace BranoZa
{
    internal sealed class InstalledOnlinePackage
    {
        public string Id;
        public string Name;
        public string Type;
        public string TargetName;
        public string Version;
        public string InstalledAt;
    }
}
