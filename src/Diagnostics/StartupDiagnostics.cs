/*
 * Runs two startup checks on the .NET runtime, each reporting problems through a logger that takes
 * lazily built messages. One runs an async method and treats a particular System.Core load failure
 * as missing async support. The other reads installed update names from the 32-bit view of the
 * local machine registry and compares them with a fixed list. Both return false when the check
 * fails and log the runtime version and installed patches to help diagnose the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace NewRelic.ServerMonitor.Core.Diagnostics
{
    public static class StartupDiagnostics
    {
        /// <summary>
        /// This checks for compiler async support
        /// </summary>
        /// <returns><c>true</c> if async support fully enabled</returns>
        public static bool CheckForCompilerAsyncSupport(Action<Func<string>> logger)
        {
            try
            {
                // Calling and waiting on the async helper exercises async support; a
                // FileLoadException with the message below means false, any other
                // FileLoadException is rethrown, and other exception types are not caught here.
                var task = UseAsyncKeywords();
                task.Wait();
                return true;
            }
            catch (FileLoadException ex)
            {
                if (ex.Message.StartsWith("Could not load file or assembly 'System.Core, Version=2.0.5.0"))
                {
                    logger(() => $"Running on CLR Version: {Environment.Version}");
                    logger(() => $"Installed patches are: {String.Join(",", GetInstalledPatches())}");
                }
                else
                {
                    throw;
                }
            }

            return false;
        }

        /// <summary>
        /// This checks for required hotfixes for .NET 4.0.
        /// Please be aware that KB Article 2468871 overrides KB Article 2545411
        /// http://support.microsoft.com/kb/2468871
        /// http://support.microsoft.com/kb/2545411
        /// http://blogs.msdn.com/b/dotnet/archive/2013/02/01/known-issue-net-framework-4-5-installer-may-remove-kb2545411.aspx
        /// </summary>
        public static bool CheckForRequiredPatches(Action<Func<string>> logger)
        {
	        var installedPatches = GetInstalledPatches();

	        string[] requiredPatches = { "KB2468871", "KB2729449" };
	        // HasRequiredPatches passes when at least one required name appears among the
	        // installed ones, not only when all of them do.
	        if (!HasRequiredPatches(installedPatches, requiredPatches))
	        {
                logger(() => $"Running on CLR Version: {Environment.Version}");
                logger(() => $"Installed patches are: {String.Join(",", installedPatches)}");
                logger(() => $"Required patches are: {String.Join(",", requiredPatches)}");
		        return false;
	        }

	        return true;
        }

        #region Support Methods

        private static async Task<int> UseAsyncKeywords()
        {
            return await TaskEx.FromResult(1);
        }

        private static bool HasRequiredPatches(IEnumerable<string> installedPatches, IEnumerable<string> requiredPatches)
        {
            return installedPatches.Intersect(requiredPatches).Any();
        }

        private static IEnumerable<string> GetInstalledPatches()
        {
	        var result = new List<string>();
	        // Only update groups whose names start with KB or mention the .NET Framework are
	        // searched, and their subkey names are collected as patch names; a missing updates key
	        // yields an empty list, which fails the patch check.
	        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\Updates"))
	        {
		        if (key == null)
		        {
			        return result;
		        }

		        foreach (var subKeyName in key.GetSubKeyNames())
		        {
			        if (subKeyName.Contains(".NET Framework") || subKeyName.StartsWith("KB") || subKeyName.Contains(".NETFramework"))
			        {
				        using (var subKey = key.OpenSubKey(subKeyName))
				        {
					        if (subKey == null)
					        {
						        continue;
					        }

					        foreach (var patch in subKey.GetSubKeyNames())
					        {
						        if (patch != null)
						        {
							        result.Add(patch);
						        }
					        }
				        }
			        }
		        }
	        }

	        return result;
        }

        #endregion

    }
}
