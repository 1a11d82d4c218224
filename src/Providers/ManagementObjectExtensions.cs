/*
 * Reads a WMI object property and converts it to the requested type. It falls back to the default
 * when the value is null, or when reading or converting fails with a WMI, overflow or cast
 * exception, and it logs each such failure at debug level. Any other exception, such as a
 * FormatException from the conversion, propagates to the caller.
 */
using System;
using System.Management;
using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.Providers
{
	internal static class ManagementObjectExtensions
	{
		/// <summary>
		/// The logger is named after ManagementObject rather than after this class.
		/// </summary>
		private static readonly ILog s_log = DI.GetLogger<ManagementObject>();

		public static T GetPropertyValue<T>(this ManagementObject managementObject, string propertyName, T defaultValue)
		{
			if (managementObject == null) throw new ArgumentNullException("managementObject");

			try
			{
				var result = managementObject.GetPropertyValue(propertyName);

				// Convert.ChangeType needs an IConvertible value. For example, a UInt64 of 300
				// becomes the int 300, while a UInt64 above int.MaxValue throws OverflowException
				// and the method returns defaultValue.
				return result != null ? (T) Convert.ChangeType(result, typeof (T)) : defaultValue;
			}
			catch (ManagementException e)
			{
				s_log.DebugExt(() => string.Format("A failure while trying to read WMI object property {0} from object instance with path {1}", propertyName, managementObject), e);
				return defaultValue;
			}
			catch (OverflowException e)
			{
				// The property is read a second time only to describe it in the log message.
				var value = managementObject.GetPropertyValue(propertyName);
				s_log.DebugExt(() => string.Format("An overflow occured while trying to convert WMI object property {0} of type {1} with value {2} to a(n) {3}", propertyName, value.GetType(), value, typeof(T)), e);
				return defaultValue;
			}
			catch (InvalidCastException e)
			{
				var value = managementObject.GetPropertyValue(propertyName);
				s_log.DebugExt(() => string.Format("A cast failure occured while trying to cast WMI object property {0} of type {1} with value {2} to requested type {3}", propertyName, value.GetType(), value, typeof(T)), e);
				return defaultValue;
			}
		}
	}
}
