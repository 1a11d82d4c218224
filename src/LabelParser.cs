/*
 * Parses a label setting of semicolon-separated type:value pairs into one dictionary per pair,
 * with the keys label_type and label_value.
 */
using System;
using System.Collections.Generic;
using log4net;
using log4net.Util;

namespace NewRelic.ServerMonitor.Core
{
    public class LabelParser
    {
        private static readonly ILog s_log = DI.GetLogger<LabelParser>();

        public static IEnumerable<IDictionary<string, string>> TryParseLabels(string serializedLabels)
        {
            var result = new List<IDictionary<string, string>>();

            if (!String.IsNullOrWhiteSpace(serializedLabels))
            {
                // For example, "a:1;;b:2" gives two pairs, since the empty entry is dropped.
                var kvPairs = serializedLabels.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                if (kvPairs.Length > 0)
                {
                    foreach (var kv in kvPairs)
                    {
                        var splits = kv.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        // Pairs with a missing part or extra colons, such as "a:" or "a:1:2", are
                        // skipped. The warning is logged once per bad pair and shows the whole
                        // input, and the valid pairs are still returned.
                        if (splits.Length == 2)
                        {
                            var type = splits[0];
                            var value = splits[1];

                            result.Add(new Dictionary<string, string> { { "label_type", type }, { "label_value", value } });
                        }
                        else
                        {
                            s_log.WarnExt(() => $"Labels configuration option was not valid '{serializedLabels}'.");
                        }
                    }
                }
            }

            return result;
        }
    }
}
