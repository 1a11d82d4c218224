/*
 * Collects descriptive facts about the Windows host and returns them as a flat string-keyed
 * dictionary. Processor details and the OS caption come from WMI queries that run lazily, at most
 * once per instance, and whose result stays cached even when it is null or empty. AsDictionary
 * combines these with Environment values, a fixed metric_limit entry and the assembly version. On
 * every call it also makes fresh HTTP requests for AWS metadata keys and adds those that return
 * non-empty text. ArchitectureName uses only the first processor found, and every query or network
 * failure is logged at info level and replaced by a fallback instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core.Providers.System
{
    public sealed class WMISystemInfoProvider : ISystemInfoProvider
    {
        /// <summary>
        /// Cached OS caption; null when the query finds nothing or throws, and AsDictionary then
        /// substitutes Windows Unknown.
        /// </summary>
        private readonly Lazy<string> _operatingSystemShortNameLazy = new Lazy<string>(QueryOperatingSystemName);
        /// <summary>
        /// Cached processor list: null only when WMI Execute returns null, otherwise a list that
        /// may be empty, or partial if an exception stopped the loop.
        /// </summary>
        private readonly Lazy<List<ProcessorMetaData>> _processorsMetaData = new Lazy<List<ProcessorMetaData>>(GetProcessorsMetaData);
        /// <summary>
        /// Each key is appended to the metadata prefix for one request and is reported as aws(key)
        /// when its body is non-empty; array order sets request order.
        /// </summary>
        private static string[] AWSEnvironmentKeys = new string[] { "ami-id","hostname","instance-id","instance-type","reservation-id" };

        private const string ProcessorsQueryString = "SELECT DeviceId,Name,Architecture,Manufacturer,MaxClockSpeed,L2CacheSize FROM Win32_Processor";
        private const string OperatingSystemQueryString = "SELECT Caption FROM Win32_OperatingSystem";
        /// <summary>
        /// Keys are appended straight onto the prefix, so any replacement prefix must also end with
        /// a slash.
        /// </summary>
        private const string AWS_Metadata_URL_Prefix = "http://169.254.169.254/latest/meta-data/";
        /// <summary>
        /// Read once when the type initializes from the AwsMetadataUrlPrefix app setting, with the
        /// constant used when that setting is absent.
        /// </summary>
        private static readonly string s_metadataUrlPrefix = ConfigurationManager.AppSettings["AwsMetadataUrlPrefix"] ?? AWS_Metadata_URL_Prefix;
        private static readonly ILog s_log = DI.GetLogger<WMISystemInfoProvider>();

        public string ArchitectureName
        {
            get
            {
                // A null list and an empty list both fall through to ushort.MaxValue, which
                // GetArchitectureName maps to unknown.
                var processorsMetaData = _processorsMetaData.Value;
                if (processorsMetaData == null)
                {
                    return GetArchitectureName(ushort.MaxValue);
                }
                if (processorsMetaData.FirstOrDefault() == null)
                {
                    return GetArchitectureName(ushort.MaxValue);
                }
                // Only the first entry's Architecture counts, and it is already ushort.MaxValue if
                // WMI lacked the property.
                return GetArchitectureName(processorsMetaData.First().Architecture);
            }
        }

        public string OperatingSystemName
        {
            // Comes from Environment.OSVersion, not from the WMI caption held in
            // _operatingSystemShortNameLazy.
            get { return Environment.OSVersion.ToString(); }
        }

        public IDictionary<string, object> AsDictionary()
        {
            // Builds a new dictionary on each call; every value is a string except CPU Count and
            // metric_limit, which are ints.
            var result = new Dictionary<string, object>();

            result["System Type"] = "Windows";
            result["CPU Count"] = Environment.ProcessorCount;
            result["metric_limit"] = 2000;

            var servicePack = Environment.OSVersion.ServicePack;
            // A null or empty ServicePack is stored as a fixed placeholder text rather than left
            // empty.
            if (string.IsNullOrEmpty(servicePack))
                result["uname(sysname)"] = "No Service Packs Detected";
            else
                result["uname(sysname)"] = servicePack;
                        
            result["uname(nodename)"] = Environment.MachineName;

            // ix numbers entries in enumeration order; D2 pads to at least two digits, so keys run
            // CPU #00, CPU #01, and past 99 become CPU #100.
            var ix = 0;
            // A null processor list is treated as empty, so no CPU keys are written.
            foreach (var processorMetaData in _processorsMetaData.Value ?? new List<ProcessorMetaData>())
            {
                var key = string.Format("CPU #{0:D2}", ix++);

                var vendor = ReformatWellknownManufacturerNames(processorMetaData.Manufacturer);
                var model = FormatName(processorMetaData.Name);
                // Removes the vendor name and the whitespace after it from the start of the model,
                // matched literally through Regex.Escape and ignoring case. Example: Manufacturer
                // GenuineIntel gives vendor Intel; Name Intel(R) Model(TM) CPU X-1 @ 2.00GHz
                // becomes Intel Model X1 @ 2.00GHz in FormatName and Model X1 @ 2.00GHz here. An
                // empty vendor reduces the pattern to stripping leading whitespace.
                model = Regex.Replace(model, "^" + Regex.Escape(vendor) + "\\s+", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);

                // Mhz and Cache print the raw WMI numbers, which are 0 when the property was
                // missing.
                result[key] = string.Format("Vendor={0} Model={1} Mhz={2} Cache={3}",
                    new object[]
                    {
                        vendor,
                        model,
                        processorMetaData.MaxClockSpeedMhz,
                        processorMetaData.L2CacheSizeKBs
                    });
            }

            // Reading ArchitectureName here reuses the same cached processor list.
            result["uname(machine)"] = ArchitectureName;
            // uname(release) and uname(version) get the same Version string.
            result["uname(release)"] = Environment.OSVersion.Version.ToString();
            result["uname(version)"] = Environment.OSVersion.Version.ToString();
            result["distro(type)"] = "windows";
            // Both distro entries share the cached caption, and both fall back to Windows Unknown
            // when it is null.
            result["distro(codename)"] = _operatingSystemShortNameLazy.Value ?? "Windows Unknown";
            result["distro(release)"] = _operatingSystemShortNameLazy.Value ?? "Windows Unknown";
            // GetEntryAssembly can return null, and in that case the executing assembly's version
            // is used.
            result["Daemon Version"] = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();

            // These requests run synchronously on every AsDictionary call; the aws( prefix keeps
            // their keys apart from the entries set above.
            foreach(var awsMetadataItem in GetAWSMetadata())
                result[awsMetadataItem.Key] = awsMetadataItem.Value;

            return result;
        }

        /// <summary>
        /// Makes up to five sequential requests, each with a 2000 ms limit on GetResponse, and
        /// keeps only the keys whose value is non-empty.
        /// </summary>
        private static Dictionary<string, string> GetAWSMetadata()
        {
            var map = new Dictionary<string, string>();

            foreach(var key in AWSEnvironmentKeys)
            {
                var name = GetAWSEnvironmentValue(key);
                // A failed request also returns String.Empty, so a failure and an empty body are
                // both left out.
                if (name != String.Empty)
                    map.Add("aws(" + key + ")", name);
            }

            return map;
        }

        private static string GetAWSEnvironmentValue(string key)
        {
            // Stays String.Empty unless a response body is read to the end.
            string value = String.Empty;
            var request = (HttpWebRequest)WebRequest.Create(s_metadataUrlPrefix + key);
            request.Method = "GET";
            request.Accept = "*/*";
            // HttpWebRequest.Timeout is in milliseconds, so GetResponse waits at most two seconds.
            request.Timeout = 2000;
            
            try
            {
                // HttpWebRequest throws WebException for error status codes as well as network
                // failures, so both reach the catch below.
                var response = (HttpWebResponse)request.GetResponse();
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    value = reader.ReadToEnd();
                }
            }
            catch(WebException webEx)
            {
                // Timeouts and other web errors differ only in the log text; both leave value
                // empty.
                if(webEx.Status == WebExceptionStatus.Timeout)
                    s_log.InfoExt("AWS Request timeout.", webEx);
                else
                    s_log.InfoExt("Unknown Web Exception.", webEx);
            }
            catch(Exception ex)
            {
                // Any other exception while reading is logged the same way and also yields an
                // empty string.
                s_log.InfoExt("Unknown Exception.", ex);
            }

            return value;
        }

        /// <summary>
        /// Returns the cleaned caption of the first WMI result, or null when there are no results,
        /// Execute returns null, or the query throws.
        /// </summary>
        private static string QueryOperatingSystemName()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(OperatingSystemQueryString))
                {
                    var results = searcher.Execute();
                    if (results == null)
                        return null;

                    foreach (var managementObject in results)
                    {
                        var name = managementObject.GetPropertyValue<string>("Caption", string.Empty);

                        name = name.Replace("(R)", string.Empty);
                        name = name.Replace("(TM)", string.Empty);
                        name = name.Replace("(C)", string.Empty);
                        // Keeps only ASCII letters, digits, dots and spaces, so hyphens, commas
                        // and other symbols vanish.
                        name = Regex.Replace(name, "[^a-zA-Z0-9. ]", string.Empty);

                        // Example: Microsoft Windows Server 2012 R2 Standard becomes Windows
                        // Server 2012 R2 Standard; the prefix match is case-sensitive and needs
                        // the trailing space.
                        var shortName = Regex.Replace(name, "^Microsoft ", string.Empty).Trim();
                        // A caption cleaned down to nothing is reported as -- instead of an empty
                        // string.
                        if (String.IsNullOrEmpty(shortName))
                            shortName = "--";
                        // Returns inside the loop, so only the first WMI object is used.
                        return shortName;
                    }
                }
            }
            catch (Exception e)
            {
                s_log.InfoExt("Unable to query operating system caption", e);
            }

            return null;
        }

        private static List<ProcessorMetaData> GetProcessorsMetaData()
        {
            // Every exception is caught and the entries collected so far are returned, so a
            // failure gives an empty or partial list.
            var result = new List<ProcessorMetaData>();

            try
            {
                using (var searcher = new ManagementObjectSearcher(ProcessorsQueryString))
                {
                    var results = searcher.Execute();
                    // This is the only path that returns null, and the cached value is then null
                    // for the instance's lifetime.
                    if (results == null)
                        return null;

                    foreach (var managementObject in results)
                    {
                        var deviceId = managementObject.GetPropertyValue<string>("DeviceId", string.Empty);

                        if (deviceId == "_Total") // Not a processor.
                            continue;

                        // Missing numeric properties take defaults: ushort.MaxValue for
                        // Architecture, which maps to unknown, and 0 for clock speed and cache
                        // size.
                        result.Add(new ProcessorMetaData()
                        {
                            DeviceId = deviceId,
                            Name = managementObject.GetPropertyValue<string>("Name", string.Empty),
                            Architecture = managementObject.GetPropertyValue<ushort>("Architecture", ushort.MaxValue),
                            Manufacturer = managementObject.GetPropertyValue<string>("Manufacturer", string.Empty),
                            MaxClockSpeedMhz = managementObject.GetPropertyValue<uint>("MaxClockSpeed", 0u),
                            L2CacheSizeKBs = managementObject.GetPropertyValue<uint>("L2CacheSize", 0u)
                        });
                    }
                }
            }
            catch (Exception e)
            {
                s_log.InfoExt("Unable to query processor architecure", e);
            }

            return result;
        }

        /// <summary>
        /// Cleans a processor name for display: removes the (R), (TM) and (C) marks, then the words
        /// cpu and processor with the whitespace after them, then every character except letters,
        /// digits, dots, @ and spaces.
        /// </summary>
        private static string FormatName(string name)
        {
            name = name.Replace("(R)", string.Empty);
            name = name.Replace("(TM)", string.Empty);
            name = name.Replace("(C)", string.Empty);

            // A word is removed only together with following whitespace, so a name that ends in
            // CPU keeps that word.
            name = Regex.Replace(name, "cpu\\s+", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            name = Regex.Replace(name, "processor\\s+", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // The @ is kept, so a clock suffix such as @ 2.00GHz stays intact.
            name = Regex.Replace(name, "[^a-zA-Z0-9.@ ]", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            return name;
        }

        /// <summary>
        /// Maps the listed vendor id strings to short names by exact, case-sensitive comparison;
        /// null becomes Unknown, and any other value, empty included, is returned unchanged.
        /// </summary>
        private static string ReformatWellknownManufacturerNames(string manufacturer)
        {
            if (manufacturer == null)
                return "Unknown";

            if (manufacturer.Equals("GenuineIntel"))
                return "Intel";

            if (manufacturer.Equals("AuthenticAMD") || manufacturer.Equals("AMDisbetter!"))
                return "AMD";

            if (manufacturer.Equals("TransmetaCPU") || manufacturer.Equals("GenuineTMx86"))
                return "Transmeta";

            if (manufacturer.Equals("CentaurHauls"))
                return "Centaur";

            if (manufacturer.Equals("Geode by NSC"))
                return "NSC";

            if (manufacturer.Equals("NexGenDriven"))
                return "NexGen";

            if (manufacturer.Equals("RiseRiseRise"))
                return "Rise";

            if (manufacturer.Equals("SiS SiS SiS"))
                return "SiS";

            if (manufacturer.Equals("UMC UMC UMC"))
                return "UMC";

            if (manufacturer.Equals("VIA VIA VIA"))
                return "VIA";

            if (manufacturer.Equals("Vortex86 SoC"))
                return "Vortex";

            return manufacturer;
        }

        private static string GetArchitectureName(ushort architecture)
        {
            // Only the codes 0, 1, 2, 3, 5, 6 and 9 have names; every other value, including the
            // ushort.MaxValue used for missing data, gives unknown.
            switch (architecture)
            {
                case 0: return "x86";
                case 1: return "mips";
                case 2: return "alpha";
                case 3: return "ppc";
                case 5: return "arm";
                case 6: return "itanium";
                case 9: return "x64";
            }

            return "unknown";
        }

        /// <summary>
        /// Plain holder for one WMI processor row; DeviceId is used only for the _Total filter and
        /// does not appear in the AsDictionary output.
        /// </summary>
        private class ProcessorMetaData
        {
            public string DeviceId { get; set; }
            public string Name { get; set; }
            public string Manufacturer { get; set; }
            public ushort Architecture { get; set; }
            public uint MaxClockSpeedMhz { get; set; }
            public uint L2CacheSizeKBs { get; set; }
        }
    }
}
