/*
 * Decides whether process performance counters are turned off by reading a registry value, with
 * any nonzero value meaning disabled. The one-argument overload reads the real registry. The
 * second takes the value source as a delegate, so the decision can be driven without the registry.
 * Read failures are reported through the logger and also count as disabled.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace NewRelic.ServerMonitor.Core.Diagnostics
{
    public static class DisabledCountersDiagnostics
    {
        private const string KeyName = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\PerfProc\Performance";
        private const string SettingName = "Disable Performance Counters"; // 0:1

        /// <summary>
        ///  This is a quick check to see if the appropriate - and
        ///  undocumented - registry setting has been made to disable
        ///  performance counters.
        ///  Check KB Article wsm-kb-100.
        /// </summary>
        /// <returns>true if the setting is disabled</returns>
        public static bool ProcessIsDisabled(Action<Func<string>> logger)
        {
            return ProcessIsDisabled(logger, ReadValueFromRegistry);
        }

        /// <summary>
        /// Returns true for any nonzero value and for any exception from valueFunc; the three catch
        /// blocks log the same message and give the same result.
        /// </summary>
        public static bool ProcessIsDisabled(Action<Func<string>> logger, Func<uint> valueFunc)
        {
            try
            {
                var val = valueFunc();
                if (val != 0)
                {
                    logger(() => $"Process performance counters are disabled. Please refere to KB article https://docs.vendor.example/docs/windows-server-monitoring/wsm-kb-100 for details.");
                }
                return val != 0;
            }
            catch (IOException e)
            {
                logger(() => $"Failed to read key '{KeyName}\\{SettingName}' ({e.Message}).");
                return true;
            }
            catch (SecurityException e)
            {
                logger(() => $"Failed to read key '{KeyName}\\{SettingName}' ({e.Message}).");
                return true;
            }
            catch (Exception e)
            {
                logger(() => $"Failed to read key '{KeyName}\\{SettingName}' ({e.Message}).");
                return true;
            }
        }

        private static uint ReadValueFromRegistry()
        {
            // Registry.GetValue returns null when the key is missing and the supplied 0 when the
            // value is missing; a value whose text is not an unsigned integer also yields 0,
            // meaning enabled.
            var value = Registry.GetValue(KeyName, SettingName, 0u);
            uint result;
            if (value != null && uint.TryParse(value.ToString(), out result))
            {
                return result;
            }
            
            return 0;
        }
    }
}
