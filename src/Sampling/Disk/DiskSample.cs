/*
 * Data holders for disk measurements. Each kind of sample takes its time and device id from
 * DiskSample and adds its own values, with read and write figures paired. Constructors take every
 * value; DeviceId and the four rate parts keep public setters, while the other values can't be
 * changed after construction.
 */
using System;

namespace NewRelic.ServerMonitor.Core.Sampling.Disk
{
	internal class DiskSample : ISample
	{
		public DiskSample(DateTime time, string deviceId)
		{
			Time = time;
			DeviceId = deviceId;
		}

		public DateTime Time { get; private set; }
		public string DeviceId { get; set; }
	}

	internal class RateSample : DiskSample
	{
		public RateSample(DateTime time, string deviceId, RateSamplePart readBytes, RateSamplePart writeBytes, RateSamplePart readCounts, RateSamplePart writeCounts)
			: base(time, deviceId)
		{
			ReadBytes = readBytes;
			WriteBytes = writeBytes;
			ReadCounts = readCounts;
			WriteCounts = writeCounts;
		}

		public RateSamplePart ReadBytes { get; set; }
		public RateSamplePart WriteBytes { get; set; }
		public RateSamplePart ReadCounts { get; set; }
		public RateSamplePart WriteCounts { get; set; }
	}

	/// <summary>
	/// One counter reported two ways, as a per-second rate and as the raw change; the constructor
	/// takes the rate first.
	/// </summary>
	internal class RateSamplePart
	{
		public RateSamplePart(float perSecond, float delta)
		{
			PerSecond = perSecond;
			Delta = delta;
		}

		public float Delta { get; private set; }
		public float PerSecond { get; private set; }
	}

	internal class LatencySample : DiskSample
	{
		public LatencySample(DateTime time, string deviceId, LatencySamplePart reads, LatencySamplePart writes)
			: base(time, deviceId)
		{
			Reads = reads;
			Writes = writes;
		}

		public LatencySamplePart Reads { get; private set; }
		public LatencySamplePart Writes { get; private set; }
	}

	/// <summary>
	/// Totals for one direction of I/O: the number of operations, the time summed over them and the
	/// bytes moved.
	/// </summary>
	internal class LatencySamplePart
	{
		public LatencySamplePart(uint count, float totalTime, float bytes)
		{
			Count = count;
			TotalTime = totalTime;
			Bytes = bytes;
		}

		public uint Count { get; private set; }
		public float TotalTime { get; private set; }
		public float Bytes { get; private set; }
	}

	internal class UsageSample : DiskSample
	{
		public UsageSample(DateTime time, string deviceId, float percentReadUsage, float percentWriteUsage)
			: base(time, deviceId)
		{
			PercentReadUsage = percentReadUsage;
			PercentWriteUsage = percentWriteUsage;
		}

		public float PercentReadUsage { get; private set; }
		public float PercentWriteUsage { get; private set; }
	}
}
