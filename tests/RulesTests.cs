/*
 * Checks small rules the agent keeps: how collector replies are told apart, that DistinctBy is
 * repeatable, the bytes framing deflated content, label and log level parsing, and
 * overflow-checked sums.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using log4net.Core;
using Newtonsoft.Json.Linq;
using NewRelic.ServerMonitor.Core.Compressing;
using NewRelic.ServerMonitor.Core.ProtocolErrors;
using NewRelic.ServerMonitor.Core.Serializing;
using Xunit;

namespace NewRelic.ServerMonitor.Core.Tests
{
    public class RulesTests
    {
        [Fact]
        public void DeserializerTellsErrorsIdsAndOtherReplies()
        {
            var deserializer = new JsonContentDeserializer();

            // A reply holding an exception object becomes an IProtocolError that carries its
            // error_type as Name and its message; a force-restart error counts as recoverable.
            var error = Assert.IsAssignableFrom<IProtocolError>(deserializer.Deserialize("{\"exception\": {\"message\": \"stale\", \"error_type\": \"Agent::ForceRestartException\"}}"));
            Assert.Equal("Agent::ForceRestartException", error.Name);
            Assert.Equal("stale", error.Message);
            Assert.True(error.IsRecoverable());

            // A return_value made of [object, integer] pairs becomes metric indices. An empty
            // scope is kept as an empty string, which gives b//4.
            var ids = Assert.IsAssignableFrom<IMetricIndices>(deserializer.Deserialize("{\"return_value\": [[{\"name\": \"a\", \"scope\": \"s\"}, 3], [{\"name\": \"b\", \"scope\": \"\"}, 4]]}"));
            Assert.Equal(new[] { "a/s/3", "b//4" }, ids.Select(i => i.Key.Name + "/" + i.Key.Scope + "/" + i.Value));

            // Any other return_value, including pairs whose second element is not an integer,
            // comes back as the raw JObject.
            Assert.IsType<JObject>(deserializer.Deserialize("{\"return_value\": {\"agent_run_id\": 5}}"));
            Assert.IsType<JObject>(deserializer.Deserialize("{\"return_value\": [[{\"name\": \"a\"}, \"x\"]]}"));
        }

        [Fact]
        public void DistinctByYieldsTheSameOnEveryEnumeration()
        {
            var distinct = new[] { "a1", "b1", "a2" }.DistinctBy(s => s[0]);

            // Count enumerates once and Assert.Equal enumerates again. Both must see the same two
            // items, the first per key, so no state may carry over between enumerations.
            Assert.Equal(2, distinct.Count());
            Assert.Equal(new[] { "a1", "b1" }, distinct);
        }

        [Fact]
        public void DeflatedContentInflatesBackWithTheAdler32Checksum()
        {
            var content = new ResponseContent(Encoding.UTF8.GetBytes("Wikipedia"), Encoding.UTF8, ContentEncoding.Identity);

            var bytes = new DeflatedContent(content).AsBytes();

            // Two header bytes come before the raw deflate data and four checksum bytes after it,
            // so skipping 2 and dropping 6 in all leaves a stream that DeflateStream can inflate.
            Assert.Equal(new byte[] { 0x58, 0x85 }, bytes.Take(2));
            Assert.Equal(new byte[] { 0x11, 0xE6, 0x03, 0x98 }, bytes.Skip(bytes.Length - 4));
            using (var inflater = new DeflateStream(new MemoryStream(bytes, 2, bytes.Length - 6), CompressionMode.Decompress))
            using (var reader = new StreamReader(inflater))
                Assert.Equal("Wikipedia", reader.ReadToEnd());
        }

        [Fact]
        public void LabelsParseIntoTypeValuePairsSkippingBadOnes()
        {
            // Pairs split on ';' and then ':'. a:b:c has too many parts and the empty segment
            // after the last ';' is dropped, so only two labels remain.
            var labels = LabelParser.TryParseLabels("env:prod;a:b:c;role:db;").ToList();

            Assert.Equal(new[] { "env=prod", "role=db" }, labels.Select(l => l["label_type"] + "=" + l["label_value"]));
            // Input of only whitespace gives no labels at all.
            Assert.Empty(LabelParser.TryParseLabels(" "));
        }

        [Fact]
        public void LogLevelsParseByNameIgnoringCase()
        {
            Assert.Equal(Level.Debug, LogExtensions.ParseLevel("debug"));
            // DEFAULT is accepted as a name and maps to Warn.
            Assert.Equal(Level.Warn, LogExtensions.ParseLevel("DEFAULT"));
            // Unknown or empty names give null instead of throwing.
            Assert.Null(LogExtensions.ParseLevel("loud"));
            Assert.Null(LogExtensions.ParseLevel(""));
        }

        [Fact]
        public void SumsAreChecked()
        {
            // These Sum overloads on ulong and uint throw on overflow instead of wrapping around.
            Assert.Throws<OverflowException>(() => new[] { ulong.MaxValue, 1ul }.Sum());
            Assert.Throws<OverflowException>(() => new[] { uint.MaxValue, 1u }.Sum());
            // CheckedAdd saturates at MaxValue instead of throwing.
            Assert.Equal(ulong.MaxValue, ulong.MaxValue.CheckedAdd(1));
        }
    }
}
