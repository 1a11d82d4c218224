namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// A value type, so two keys with the same Name and Scope compare equal by default struct
    /// equality.
    /// </summary>
    public struct MetricIndexKey
    {
        /// <summary>
        /// The name of the metric
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The optional scope of the metric
        /// </summary>
        public string Scope { get; set; }
    }
}
