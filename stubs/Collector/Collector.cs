// Stand-in for the collector service the monitor reports to, which can't be had here: a small
// HttpListener server on loopback for one account's license key. It serves the invoke_raw_method
// endpoint (get_redirect_host, connect, metric_data, shutdown), answers each call with a JSON
// object, and prints what it receives.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInCollector
{
    public class Collector : IDisposable
    {
        private const string EndpointPath = "/agent_listener/invoke_raw_method";

        private readonly HttpListener _listener = new HttpListener();
        private readonly int _port;
        private readonly string _licenseKey;
        private readonly TextWriter _output;
        private readonly HashSet<string> _runs = new HashSet<string>();
        private readonly Dictionary<int, JObject> _metrics = new Dictionary<int, JObject>();
        private readonly List<Call> _calls = new List<Call>();
        private int _lastRunId;
        private int _lastMetricId;

        public Collector(int port, string licenseKey, TextWriter output)
        {
            _port = port;
            _licenseKey = licenseKey;
            _output = output;
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
        }

        public string Address
        {
            get { return "127.0.0.1:" + _port; }
        }

        /// <summary>
        /// The calls served so far, in order.
        /// </summary>
        public Call[] Calls
        {
            get { lock (_calls) return _calls.ToArray(); }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                using (var response = context.Response)
                {
                    if (context.Request.Url.AbsolutePath != EndpointPath)
                    {
                        // Mono's client fails the next request on a connection kept open after a 404.
                        response.KeepAlive = false;
                        response.StatusCode = 404;
                        continue;
                    }

                    var call = new Call { Method = context.Request.QueryString["method"], Query = context.Request.QueryString };
                    try
                    {
                        lock (_calls)
                        {
                            call.Reply = Answer(call, context.Request);
                            _calls.Add(call);
                        }
                    }
                    catch (Exception e)
                    {
                        call.Reply = Error("RuntimeError", e.Message);
                    }

                    var bytes = Encoding.UTF8.GetBytes(call.Reply.ToString(Formatting.None));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        private JObject Answer(Call call, HttpListenerRequest request)
        {
            switch (call.Method)
            {
                case "get_redirect_host":
                    return ReturnValue(Address);

                case "connect":
                    if (call.Query["license_key"] != _licenseKey)
                        return Error("LicenseException", "Invalid license key, please check the LicenseKey setting");

                    call.Body = ReadBody(request);
                    var agent = call.Body[0];
                    var runId = ++_lastRunId;
                    _runs.Add(runId.ToString());
                    _output.WriteLine("connect: run {0} for host {1}, labels {2}", runId, agent["host"], agent["labels"].ToString(Formatting.None));
                    foreach (var pair in agent["environment"])
                        _output.WriteLine("  {0} = {1}", pair[0], pair[1]);
                    return ReturnValue(new JObject { ["agent_run_id"] = runId });

                case "metric_data":
                    if (!_runs.Contains(call.Query["run_id"] ?? string.Empty))
                        return Error("ForceRestartException", "Unknown run id " + call.Query["run_id"]);

                    try
                    {
                        call.Body = ReadBody(request);
                        return ReturnValue(ReadMetrics(call.Query["run_id"], call.Body));
                    }
                    catch (Exception e) when (e is JsonException || e is InvalidCastException || e is KeyNotFoundException || e is InvalidDataException || e is ArgumentException || e is NullReferenceException)
                    {
                        return Error("RuntimeError", "Cannot read the metric data: " + e.Message);
                    }

                case "shutdown":
                    _runs.Remove(call.Query["run_id"] ?? string.Empty);
                    _output.WriteLine("shutdown: run {0}", call.Query["run_id"]);
                    return ReturnValue(null);

                default:
                    return Error("RuntimeError", "Unknown method " + call.Method);
            }
        }

        /// <summary>
        /// The v12 payload [0, start, end, [[{name, scope} or id, [values]], ...]]: each metric sent
        /// by name gets a new id, and ids are read back as the names they were given for.
        /// </summary>
        private JArray ReadMetrics(string runId, JToken payload)
        {
            var ids = new JArray();
            _output.WriteLine("metric_data: run {0}, {1} to {2}", runId, payload[1], payload[2]);
            foreach (var entry in (JArray)payload[3])
            {
                JObject key;
                if (entry[0].Type == JTokenType.Object)
                {
                    key = new JObject { ["name"] = (string)entry[0]["name"], ["scope"] = (string)entry[0]["scope"] ?? string.Empty };
                    _metrics[++_lastMetricId] = key;
                    ids.Add(new JArray(key, _lastMetricId));
                }
                else
                {
                    key = _metrics[(int)entry[0]];
                }
                _output.WriteLine("  {0} {1}: {2}", key["name"], key["scope"], entry[1].ToString(Formatting.None));
            }
            return ids;
        }

        private static JToken ReadBody(HttpListenerRequest request)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            Stream stream = new MemoryStream(body.ToArray());

            if (string.Equals(request.Headers["Content-Encoding"], "deflate", StringComparison.OrdinalIgnoreCase))
            {
                // a zlib stream: two header bytes before the deflate data
                stream.Position = 2;
                stream = new DeflateStream(stream, CompressionMode.Decompress);
            }

            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return JToken.Parse(reader.ReadToEnd());
        }

        private static JObject ReturnValue(JToken value)
        {
            return new JObject { ["return_value"] = value };
        }

        private static JObject Error(string errorType, string message)
        {
            return new JObject { ["exception"] = new JObject { ["message"] = message, ["error_type"] = errorType } };
        }

        public class Call
        {
            public string Method { get; set; }
            public NameValueCollection Query { get; set; }
            public JToken Body { get; set; }
            public JObject Reply { get; set; }
        }
    }
}
