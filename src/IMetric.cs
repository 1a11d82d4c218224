using System;
using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// A named, scoped measurement covering the interval from StartTime to EndTime.
    /// </summary>
    public interface IMetric
    {
        DateTime StartTime { get; }
        DateTime EndTime { get; }
        string Name { get; }
        string Scope { get; }

        /// <summary>
        /// Used for forming dataModels as the object parameters
        /// </summary>
        /// <returns>enumerable of tupples or doubles (or nulls - empty metric data) the count and the values</returns>
        IEnumerable<object> AsObjects();
    }
}
