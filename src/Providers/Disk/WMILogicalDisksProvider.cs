/*
 * Finds the machine's logical disks once per provider, filtered by DriveType, and hands out one
 * WMILogicalDisk per disk. The query sits behind a Lazy, so the constructor's background call and
 * every later GetLogicalDisks call share one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

using log4net;

namespace NewRelic.ServerMonitor.Core.Providers.Disk
{
    internal class WMILogicalDisksProvider : ILogicalDisksProvider
    {
        public WMILogicalDisksProvider()
        {
           // The query starts on a background task; the two continuations run only if it ran to
           // completion, and their results are not kept.
           var disksTask = TaskEx.Run( ()=> GetLogicalDisks());
           disksTask.ContinueWith(t => t.Result.Select( d => d.GetStats() ),TaskContinuationOptions.OnlyOnRanToCompletion);
           disksTask.ContinueWith(t => t.Result.Select( d => d.GetIOStats() ), TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        #region IDisksProvider implementation

        public void Dispose()
        {
        }

        /// <summary>
        /// An exception thrown by the query is not caught here, and Lazy rethrows it on this call
        /// and every later one.
        /// </summary>
        public IEnumerable<ILogicalDisk> GetLogicalDisks()
        {
            return _disksLazy.Value;
        }

        #endregion

        /// <summary>
        /// Returns null when the search yields null. Rows with a blank DeviceID are skipped, so the
        /// list can be empty.
        /// </summary>
        private static List<WMILogicalDisk> QueryLogicalDisks()
        {
            using ( var searcher = new ManagementObjectSearcher( DiskQuery ) )
            {
                var results = searcher.Execute();
                if ( results == null )
                {
                    return null;
                }

                s_log.DetectionHeader(() => string.Format("Detected {0} logical disk(s)", results.UCount()));

                var disks = new List<WMILogicalDisk>();
                foreach ( var result in results )
                {
                    var deviceId = result.GetPropertyValue( "DeviceID", string.Empty );
                    if ( string.IsNullOrWhiteSpace( deviceId ) )
                    {
                        continue;
                    }

                    s_log.DetectionDetail(() => string.Format("    {0}", deviceId));
                    disks.Add( new WMILogicalDisk( deviceId ) );
                }

                return disks;
            }
        }

        private readonly Lazy<List<WMILogicalDisk>> _disksLazy = new Lazy<List<WMILogicalDisk>>( QueryLogicalDisks );

        private static readonly ILog s_log = DI.GetLogger<WMILogicalDisksProvider>();

        private const string DiskQuery = "SELECT DeviceID FROM Win32_LogicalDisk WHERE DriveType = 3";
    }
}
