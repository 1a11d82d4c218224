/*
 * Assembly-level attribute that stores a build string, set by the constructor and writable
 * afterwards.
 */
using System;

namespace NewRelic.ServerMonitor.Core.Versioning
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBuildAttribute : Attribute
    {
        public AssemblyBuildAttribute(string build)
        {
            Build = build;
        }

        public string Build { get; set; }
    }
}
