// Stand-in for the app-container loopback exemption of the Windows firewall API, which this
// machine lacks: it records the package as exempted and reports success (0).
using System.Collections.Generic;

namespace Loopback
{
    public static class LoopUtil
    {
        public static readonly HashSet<string> _exemptedPackages = new HashSet<string>();

        public static int LoopbackEnable(string package)
        {
            lock (_exemptedPackages)
            {
                _exemptedPackages.Add(package);
            }
            return 0;
        }
    }
}
