// Part of the System.Management stand-in: the WMI classes it answers, by name.
using System.Collections.Generic;

namespace System.Management
{
    internal static class WmiClasses
    {
        public static readonly Dictionary<string, Func<IEnumerable<ManagementObject>>> All =
            new Dictionary<string, Func<IEnumerable<ManagementObject>>>(StringComparer.OrdinalIgnoreCase);
    }
}
