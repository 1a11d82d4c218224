/*
 * Talks to a remote collector through JSON uploads in three phases: establish a session, send
 * content, then close it. EstablishSessionAsync first posts to get_redirect_host and hands any
 * returned address to the config through RedirectCollectorAddress. It then posts host and
 * environment data to connect and keeps the returned agent_run_id in _session. SendContentAsync
 * and CloseSessionAsync put _session into their endpoints, so they rely on an earlier establish
 * that set it. Every request uses a fresh client from the factory with the proxy, user agent and
 * content headers set, and the cancellation token is tied to that client while the upload runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Mime;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewRelic.ServerMonitor.Core.Collector.Configuration;
using NewRelic.ServerMonitor.Core.Providers.System;
using NewRelic.ServerMonitor.Core.Serializing;

namespace NewRelic.ServerMonitor.Core.Collector
{
	internal class CollectorClientImpl : ICollectorClientImpl
	{
		private static readonly ILog s_log = DI.GetLogger<CollectorClientImpl>();
		/// <summary>
		/// Stays null until a connect response holds an object return_value; a later connect
		/// without one sets it back to null.
		/// </summary>
		private string _session;

		private readonly string _userAgent;

		private readonly ICollectorClientConfig _config;
		private readonly ISystemInfoProvider _systemInfoProvider;
		private readonly Func<IWebClient> _wcFactoryFunc;

		public CollectorClientImpl(ICollectorClientConfig config, ISystemInfoProvider systemInfoProvider, Func<IWebClient> wcFactoryFunc)
		{
			_config = config;
			_systemInfoProvider = systemInfoProvider;
			_wcFactoryFunc = wcFactoryFunc;

			_userAgent = string.Format("NewRelic-ServerMonitor/{0} (windows {1} {2})", GetVersion(), _systemInfoProvider.OperatingSystemName, _systemInfoProvider.ArchitectureName);
		}

		public async Task<IResponseContent> EstablishSessionAsync(CancellationToken cancellation)
		{
			IWebClient webClient;

			using (webClient = _wcFactoryFunc())
			{
				webClient.Proxy = _config.GetWebProxy();
				webClient.UserAgent = _userAgent;
				webClient.ContentType = new ContentType("application/json");
				webClient.ContentEncoding = ContentEncoding.Identity;

				// Cancelling the token calls CancelAsync on this client; the nested usings dispose
				// the registration before the client itself.
				using (cancellation.Register(d => ((IWebClient)d).CancelAsync(), webClient))
				{
					s_log.DebugExt("EstablishSessionAsync: get_redirect_host");
					var redirectResponseBody = await webClient.UploadDataAsync(_config.GetHostEndpoint("get_redirect_host"), GetRedirectData());

					var responseString = AsString(redirectResponseBody);

					var response = AsDynamic(responseString);

					var redirectAddress = CrackRedirectAddressFromResponse(response);
					
					// Value<string> returns null when return_value is absent, so the raw redirect
					// reply is returned and the connect step is skipped, leaving _session
					// unchanged.
					if (redirectAddress == null)
					{
						return new ResponseContent(redirectResponseBody, System.Text.Encoding.Default, ContentEncoding.Identity);
					}

					// Done before the second client asks for the connect endpoint, so that request
					// can use the new address.
					_config.RedirectCollectorAddress(redirectAddress);
				}
			}

			using (webClient = _wcFactoryFunc())
			{
				webClient.Proxy = _config.GetWebProxy();
				webClient.UserAgent = _userAgent;
				webClient.ContentType = new ContentType("application/json");
				webClient.ContentEncoding = ContentEncoding.Identity;

				using (cancellation.Register(d => ((IWebClient)d).CancelAsync(), webClient))
				{
					s_log.DebugExt("EstablishSessionAsync: connect");
					var connectResponseBody = await webClient.UploadDataAsync(_config.GetHostEndpoint("connect"), GetConnectData(_config, _systemInfoProvider.AsDictionary()));

					var responseString = AsString(connectResponseBody);

					var response = AsDynamic(responseString);

					// If return_value is missing or is not an object, _session becomes null and
					// HasSession turns false, but the response is still returned.
					_session = CrackSessionIdFromResponse(response);

					return new ResponseContent(connectResponseBody, System.Text.Encoding.Default, ContentEncoding.Identity);
				}
			}
		}

		public async Task<IResponseContent> SendContentAsync(IContent content, CancellationToken cancellation)
		{
			IWebClient webClient;

			using (webClient = _wcFactoryFunc())
			{
				webClient.Proxy = _config.GetWebProxy();
				webClient.UserAgent = _userAgent;
				webClient.ContentType = content.ContentType;
				webClient.ContentEncoding = content.ContentEncoding;

				using (cancellation.Register(d => ((IWebClient)d).CancelAsync(), webClient))
				{
					s_log.DebugExt("SendContentAsync: metric_data");
					s_log.TraceExt(() => $"SendContentAsync: metric_data: {content.AsString()}");
					var responseBody = await webClient.UploadDataAsync(_config.GetHostEndpoint("metric_data", _session), content.AsBytes());

					var responseString = AsString(responseBody);

					// The result is discarded; parsing only makes a reply that is not a JSON
					// object throw before it is returned.
					AsDynamic(responseString);

					return new ResponseContent(responseBody, System.Text.Encoding.Default, ContentEncoding.Identity);
				}
			}
		}

		public async Task CloseSessionAsync(CancellationToken cancellation)
		{
			IWebClient webClient;

			using (webClient = _wcFactoryFunc())
			{
				webClient.Proxy = _config.GetWebProxy();
				webClient.UserAgent = _userAgent;
				webClient.ContentType = new ContentType("application/json");
				webClient.ContentEncoding = ContentEncoding.Identity;

				using (cancellation.Register(d => ((IWebClient)d).CancelAsync(), webClient))
				{
					s_log.Debug("CloseSessionAsync: shutdown");
					// The reply body is ignored.
					await webClient.UploadDataAsync(_config.GetHostEndpoint("shutdown", _session), GetShutdownData());
				}
			}
		}

		public bool HasSession => (_session != null);

		public void Dispose()
		{
		}

		private static byte[] GetConnectData(ICollectorClientConfig config, IEnumerable<KeyValuePair<string, object>> environment)
		{
			// Each environment pair becomes a two-element array, so an entry ("os", "x") is
			// serialized as ["os","x"]; the whole dictionary is then wrapped in a one-element
			// array.
			var dictionary = new Dictionary<string, object>
			{
				{ "pid", Process.GetCurrentProcess().Id },
				{ "language", "win_server" },
				{ "host", config.Host },
				{ "environment", environment.Select(kv => new[]{ kv.Key, kv.Value }).ToList() },
				{ "agent_version", GetVersion() },
				{ "app_name", new object[] { "Infrastructure" } },
				{ "labels", config.Labels }
			};
			return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new object[] { dictionary }));
		}

		private static byte[] GetRedirectData()
		{
			// Serializes to the empty JSON array "[]".
			return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new object[0]));
		}

		private byte[] GetShutdownData()
		{
			// The second element counts whole seconds since DateTime.MinValue in local time, not
			// seconds since the Unix epoch.
			return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new object[] { Convert.ToUInt32(_session), DateTime.Now.Ticks / TimeSpan.TicksPerSecond }));
		}

		private static string CrackRedirectAddressFromResponse(dynamic response)
		{
			return response.Value<string>("return_value");
		}

		private static string CrackSessionIdFromResponse(dynamic response)
		{
			var @return = response.Value<JObject>("return_value");

			return @return == null ? null : @return.Value<string>("agent_run_id");
		}

		private static string GetVersion()
		{
			// GetEntryAssembly can return null when there is no managed entry point, hence the
			// fallback.
			var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			var name = assembly.GetName();

			return name.Version.ToString();
		}

		private static string AsString(byte[] responseBytes) => Encoding.UTF8.GetString(responseBytes);

		/// <summary>
		/// Returned as dynamic so that the Value calls in the Crack methods bind at runtime; a JSON
		/// array such as "[]" or invalid text makes JObject.Parse throw.
		/// </summary>
		private static dynamic AsDynamic(string content) => JObject.Parse(content);
	}
}
