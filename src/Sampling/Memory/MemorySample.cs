using System;

namespace NewRelic.ServerMonitor.Core.Sampling.Memory
{
	/// <summary>
	/// Stores one sample of a memory data stream
	/// </summary>
	/// <remarks>
	/// Note that "Swap" is referred to as "Page File" in the newer x64 RTM Task Manager
	/// </remarks>
	internal class MemorySample: ISample
	{
        #region Constructors

        /// <summary>
        /// Holds one tick's virtual and physical memory readings under a single time stamp. Its
        /// properties can only be set through this constructor.
        /// </summary>
        public MemorySample(DateTime time, VirtualMemorySamplePart virtualPart, PhysicalMemorySamplePart physicalPart)
		{
            Time = time;
            VirtualPart = virtualPart;
            PhysicalPart = physicalPart;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The time that the sample was collected
        /// </summary>
        public DateTime Time { get; private set; }

        /// <summary>
        /// The virtual memory part of the sample
        /// </summary>
        public VirtualMemorySamplePart VirtualPart { get; private set; }

        /// <summary>
        /// The physical memory part of the sample
        /// </summary>
        public PhysicalMemorySamplePart PhysicalPart { get; private set; }

        #endregion
	}

	#region VirtualMemorySamplePart

    /// <summary>
    /// The part of the model sample that contains virtual memory information
    /// </summary>
    internal class VirtualMemorySamplePart
    {
        /// <summary>
        /// The provisioner passes summed usable bytes as totalMemory and usable minus available as
        /// usedMemory. It passes the commit limit and committed bytes as the swap values.
        /// </summary>
        public VirtualMemorySamplePart(UInt64 totalMemory, UInt64 usedMemory, UInt64 totalSwap, UInt64 usedSwap)
        {
            TotalMemory = totalMemory;
            UsedMemory = usedMemory;
            TotalSwap = totalSwap;
            UsedSwap = usedSwap;
        }

        public UInt64 TotalMemory { get; private set; } // Total physical memory usable by the host (not reserved by hardware or 32-bit OS)
        public UInt64 UsedMemory { get; private set; } // Total memory that is cached or being used by processes
        /// <summary>
        /// The swap values have public setters, so they can change after construction, unlike the
        /// memory values.
        /// </summary>
        public UInt64 TotalSwap { get; set; } // Total paging that is currently allocated
        public UInt64 UsedSwap { get; set; } // Total paging that is currently being used
    }

	#endregion

	#region PhysicalMemorySamplePart

    /// <summary>
    /// The part of the model memory sample that contains physical memory information
    /// </summary>
    internal class PhysicalMemorySamplePart
    {
        #region Constructors

        /// <summary>
        /// All values are in bytes. The provisioner derives Reserved as installed minus usable and
        /// InUse as usable minus standby, each floored at 0. For example, 17,179,869,184 installed
        /// with 17,045,651,456 usable gives 134,217,728 reserved.
        /// </summary>
        public PhysicalMemorySamplePart(UInt64 installed, UInt64 usable, UInt64 reserved, UInt64 inUse, UInt64 modified, UInt64 standby, UInt64 free)
        {
            Installed = installed;
            Usable = usable;
            Reserved = reserved;
            InUse = inUse;
            Modified = modified;
            Standby = standby;
            Free = free;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The total physical memory installed (and that isn't reserved by hardware)
        /// </summary>
        public UInt64 Installed { get; private set; }

        /// <summary>
        /// The portion of physical memory that can be used by the operating system
        /// (Not reserved by hardware or the operating system when in 32-bit mode)
        /// </summary>
        public UInt64 Usable { get; private set; }

        /// <summary>
        /// The portion of physical memory that is reserved
        /// </summary>
        public UInt64 Reserved { get; private set; }

        /// <summary>
        /// The portion of physical memory currently being used
        /// </summary>
        public UInt64 InUse { get; private set; }
        
        /// <summary>
        /// The portion of physical memory that is modified (if seems the modified page has not been written to disk)
        /// </summary>
        public UInt64 Modified { get; private set; }

        /// <summary>
        /// The portion of physical memory that was in use, removed from the processes working set,
        /// but not yet allocated to another process
        /// </summary>
        public UInt64 Standby { get; private set; }

        /// <summary>
        /// The portion of physical memory that is available and unused
        /// </summary>
        public UInt64 Free { get; private set; }

        #endregion
    }

	#endregion
}
