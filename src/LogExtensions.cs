/*
 * Maps configuration strings to log4net levels. Extension methods log at a fixed level only when
 * the logger is enabled for that level. The callback overloads let the message be built only after
 * that check passes. The helper methods route detection, sampling and observer messages to Trace
 * or Verbose, and all of them go through the two private Log methods.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Core;

namespace NewRelic.ServerMonitor.Core
{
	public static class LogExtensions
	{
		/// <summary>
		/// Converts strings received from the configuration file into the corresponding log level.
		/// 
		/// Will return null if supplied a null or empty string.
		/// </summary>
		public static Level ParseLevel(string level)
		{
			// Whitespace-only input also returns null, not only null or empty.
			if (string.IsNullOrWhiteSpace(level))
				return null;

			// The match ignores case, so "warn", "Warn" and "WARN" all give Level.Warn.
			switch (level.ToUpperInvariant())
			{
				case "ALERT":
					return Level.Alert;
				case "ALL":
					return Level.All;
				case "CRITICAL":
					return Level.Critical;
				case "DEBUG":
					return Level.Debug;
				case "EMERGENCY":
					return Level.Emergency;
				case "ERROR":
					return Level.Error;
				case "FATAL":
					return Level.Fatal;
				case "FINE":
					return Level.Fine;
				case "FINER":
					return Level.Finer;
				case "FINEST":
					return Level.Finest;
				case "INFO":
					return Level.Info;
				case "NOTICE":
					return Level.Notice;
				case "OFF":
					return Level.Off;
				case "SEVERE":
					return Level.Severe;
				case "TRACE":
					return Level.Trace;
				case "VERBOSE":
					return Level.Verbose;
				case "DEFAULT":
				// "DEFAULT" is treated as Warn.
				case "WARN":
					return Level.Warn;
				default:
					// An unknown name gives null, the same as a blank one, so callers cannot tell
					// the two cases apart.
					return null;
			}
		}

		#region log4net Level extensions

		// Extension methods to mitigate some log4net issues
		//	- string concatenation that is always executed, regardless of whether log level is enabled or not.

		public static void OffExt(this ILog log, Func<object> callback)
		{
			// The callback overload passes the delegate on, so it runs only if Off is enabled.
			Log(log, Level.Off, callback);
		}

		public static void OffExt(this ILog log, object message)
		{
			Log(log, Level.Off, message);
		}

		public static void OffExt(this ILog log, Func<object> callback, Exception exception)
		{
			Log(log, Level.Off, callback.Invoke(), exception);
		}

		public static void OffExt(this ILog log, object message, Exception exception)
		{
			Log(log, Level.Off, message, exception);
		}

		public static void AllExt(this ILog log, Func<object> callback)
		{
			Log(log, Level.All, callback);
		}

		public static void AllExt(this ILog log, object message)
		{
			Log(log, Level.All, message);
		}

		public static void AllExt(this ILog log, Func<object> callback, Exception exception)
		{
			Log(log, Level.All, callback.Invoke(), exception);
		}

		public static void AllExt(this ILog log, object message, Exception exception)
		{
			Log(log, Level.All, message, exception);
		}

		public static void TraceExt(this ILog log, Func<object> callback)
		{
			Log(log, Level.Trace, callback);
		}

		public static void TraceExt(this ILog log, object message)
		{
			Log(log, Level.Trace, message);
		}

		public static void TraceExt(this ILog log, Func<object> callback, Exception exception)
		{
			Log(log, Level.Trace, callback.Invoke(), exception);
		}

		public static void TraceExt(this ILog log, object message, Exception exception)
		{
			Log(log, Level.Trace, message, exception);
		}

		public static void VerboseExt(this ILog log, Func<object> callback)
		{
			Log(log, Level.Verbose, callback);
		}

		public static void VerboseExt(this ILog log, object message)
		{
			Log(log, Level.Verbose, message);
		}

		public static void VerboseExt(this ILog log, Func<object> callback, Exception exception)
		{
			Log(log, Level.Verbose, callback.Invoke(), exception);
		}

		public static void VerboseExt(this ILog log, object message, Exception exception)
		{
			Log(log, Level.Verbose, message, exception);
		}

		#endregion

		#region Helper Extensions

		public static void DetectionHeader(this ILog log, Func<object> callback)
		{
			// Headers log at Trace. Details log at Verbose, which log4net ranks below Trace, so
			// details appear only when the logger is set to more detail than headers need.
			TraceExt(log, callback);
		}

		public static void DetectionDetail(this ILog log, Func<object> callback)
		{
			VerboseExt(log, callback);
		}

		public static void DetectionDetail(this ILog log, Func<object> callback, Exception exception)
		{
			VerboseExt(log, callback, exception);
		}

		public static void SampledHeader(this ILog log, Func<object> callback)
		{
			TraceExt(log, callback);
		}

		public static void SampledDetail(this ILog log, Func<object> callback)
		{
			VerboseExt(log, callback);
		}

		public static void SampledDetail(this ILog log, Func<object> callback, Exception exception)
		{
			VerboseExt(log, callback, exception);
		}

		public static void ObserverMethod(this ILog log, Func<object> callback)
		{
			Log(log, Level.Trace, callback);
		}

		public static void ObserverMethod(this ILog log, Func<object> callback, Exception exception)
		{
			// Unlike the other exception overloads, this one passes the callback itself, so it
			// runs only after the Trace level check.
			Log(log, Level.Trace, callback, exception);
		}

		#endregion

		#region Helpers

		private static void Log(ILog log, Level level, object message, Exception exception = null)
		{
			// The declaring type is LogExtensions. log4net treats it as the stack boundary, so the
			// location it records is the caller of these extensions, not this helper.
			if (log.Logger.IsEnabledFor(level))
				log.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, level, message, exception);
		}

		private static void Log(ILog log, Level level, Func<object> callback, Exception exception = null)
		{
			// The callback is invoked only when the level is enabled. The inner Log call checks
			// the level again before writing.
			if (log.Logger.IsEnabledFor(level))
				Log(log, level, callback.Invoke(), exception);
		}

		#endregion
	}
}
