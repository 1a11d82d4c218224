using System;

namespace NewRelic.ServerMonitor.Core.Sampling.Network
{
    /// <summary>
    /// Contains basic network data (values change are per sample event)
    /// </summary>
    internal abstract class NetworkSample
        : ISample
    {
        /// <summary>
        /// Base for per-adapter network samples. Time is fixed at construction, while Adapter stays
        /// settable.
        /// </summary>
        protected NetworkSample(DateTime time, string adapter)
        {
            Time = time;
            Adapter = adapter;
        }

        #region ISample Implementation

        public DateTime Time { get; private set; }

        #endregion

        #region Properties

        /// <summary>
        /// The name of the network adapter to which the data applies
        /// </summary>
		public string Adapter { get; set; }

		#endregion
	}

    /// <summary>
    /// Contains the network data from a single sample for RX, TX, RXPackets, TXPackets, RXErrors, and TXErrors
    /// </summary>
    internal class RateSample
        : NetworkSample
    {
        public RateSample(DateTime time, String adapter, RateSamplePart rxBytes, RateSamplePart txBytes, RateSamplePart rxPackets, RateSamplePart txPackets, RateSamplePart rxErrors, RateSamplePart txErrors)
            : base(time, adapter)
        {
            RxBytes = rxBytes;
            TxBytes = txBytes;
            RxPackets = rxPackets;
            TxPackets = txPackets;
            RxErrors = rxErrors;
            TxErrors = txErrors;
        }

        #region Properties

        /// <summary>
        /// Each part can be replaced after construction.
        /// </summary>
        public RateSamplePart RxBytes { get; set; }
        public RateSamplePart TxBytes { get; set; }
        public RateSamplePart RxPackets { get; set; }
        public RateSamplePart TxPackets { get; set; }
        public RateSamplePart RxErrors { get; set; }
        public RateSamplePart TxErrors { get; set; }

        #endregion
    }

    internal class RateSamplePart
    {
        /// <summary>
        /// Argument order is rate first, then delta. Both are Single, so large counts lose
        /// precision; for example, 16,777,217 is stored as 16,777,216.
        /// </summary>
        public RateSamplePart(Single perSecond, Single delta)
        {
            PerSecond = perSecond;
            Delta = delta;
        }

        public Single Delta { get; private set; }
        public Single PerSecond { get; private set; }
    }
}
