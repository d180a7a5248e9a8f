using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrolix.Tests
{
	static class TestSetup
	{
		public static string BaseUrl;
		public static string RepoRoot;
		static Process _server;

		// A fresh device folder (the core keeps its database in $HOME/Documents, .NET's SpecialFolder.Personal) and the app's server setting pointed at
		// the server stand-in on a free loopback port, before the core is first touched.
		[ModuleInitializer]
		internal static void Init()
		{
			// Each run gets its own home folder, so no database is left over from an earlier run.
			var home = Path.Combine(Path.GetTempPath(), "torrolix-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(home, "Documents"));
			// The module initializer runs before any test, so the core finds this HOME when first
			// touched.
			Environment.SetEnvironmentVariable("HOME", home);
			// Port 0 lets the OS pick a free port. The listener is stopped so the server can bind
			// that port.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Environment.SetEnvironmentVariable("TORROLIX_BASE_URL", BaseUrl);
			RepoRoot = AppContext.BaseDirectory;
			// BaseDirectory ends with a separator, and GetDirectoryName of "a/b/" gives "a/b", so
			// it is trimmed before each step up.
			while (!File.Exists(Path.Combine(RepoRoot, "Torrolix.sln")))
				RepoRoot = Path.GetDirectoryName(RepoRoot.TrimEnd('/'));
			// As the app does at its start: the core's Utilities first, then CoreFacade.
			com.torrolix.mobile.core.Utilities.SetAndroidContext(null);
		}

		// How many times the server stand-in has started (each start begins from its seed data).
		public static int ServerStarts;

		// The backend stand-in, started once for the test run, or anew from its seed data (each test class starts with a fresh one).
		public static void StartServer(bool fresh = false)
		{
			// Serializes starts, so each start makes exactly one process and one count.
			lock (typeof(TestSetup))
			{
				if (_server != null && !fresh)
					return;
				if (_server != null)
				{
					_server.Kill();
					// The old process must exit before the new one binds the same port.
					_server.WaitForExit();
				}
				// Tokens and sign-ins keyed to this count are renewed after the restart.
				ServerStarts++;
				var dll = Path.Combine(RepoRoot, "stubs/Server/bin/Debug/net10.0/Torrolix.Server.dll");
				_server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {new Uri(BaseUrl).Port}") { RedirectStandardOutput = true, UseShellExecute = false });
				_server.OutputDataReceived += (s, e) => { };
				// Standard output is drained all the time, so a full pipe never stalls the server.
				// ServerOutput adds its readers to this stream.
				_server.BeginOutputReadLine();
				using var http = new HttpClient();
				// Up to 100 tries 100 ms apart, about 10 s. Any HTTP answer counts; only a refused
				// connection throws.
				for (int i = 0; i < 100; i++)
				{
					try { http.GetAsync(BaseUrl + "/login/").Wait(); return; }
					catch (AggregateException) { Thread.Sleep(100); }
				}
				throw new TimeoutException("The server stand-in did not start");
			}
		}

		static string _token;
		static int _tokenOn;

		// The server's API (a path under /api/json/) as the person signed in on another device, with a session of its own:
		// the answer's JSON, or null when the server refuses.
		public static JsonNode Api(string path, HttpMethod method = null, string json = null)
		{
			StartServer();
			using var http = new HttpClient();
			// One login per server start. This session is separate from the core's.
			if (_tokenOn != ServerStarts)
			{
				_token = JsonNode.Parse(http.GetStringAsync(BaseUrl + "/login/submit?username=anna").Result)["authenticationToken"].ToString();
				_tokenOn = ServerStarts;
			}
			var request = new HttpRequestMessage(method ?? HttpMethod.Get, BaseUrl + "/api/json/" + path) { Content = json == null ? null : new StringContent(json, Encoding.UTF8, "application/json") };
			request.Headers.Add("X-Torrolix-AuthenticationToken", _token);
			var response = http.Send(request);
			var text = response.Content.ReadAsStringAsync().Result;
			// Callers index the result directly, so a refused request fails there.
			return response.IsSuccessStatusCode && text.Length > 0 ? JsonNode.Parse(text) : null;
		}

		public static void StopServer()
		{
			_server?.Kill();
		}

		public static bool WaitFor(Func<bool> condition, int seconds = 20)
		{
			// Polls every 100 ms; the last check after the loop counts a condition met at the
			// deadline.
			for (int i = 0; i < seconds * 10; i++)
			{
				if (condition())
					return true;
				Thread.Sleep(100);
			}
			return condition();
		}

		// The lines the server stand-in prints from now on (the text messages it sends, for one).
		public static System.Collections.Generic.List<string> ServerOutput()
		{
			StartServer();
			var lines = new System.Collections.Generic.List<string>();
			// Events arrive on another thread, so the list is locked while lines are added.
			_server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
			return lines;
		}
	}

	// A test class's own server: the seed data, whatever the classes before it changed.
	public class FreshServer
	{
		/// <summary>
		/// xUnit builds a class fixture once per test class, before its first test.
		/// </summary>
		public FreshServer() => TestSetup.StartServer(fresh: true);
	}

	// All tests share one collection, so that the server stand-in is stopped once they have run.
	[CollectionDefinition("App")]
	public class AppCollection : ICollectionFixture<AppCollection.Server>
	{
		public class Server : IDisposable
		{
			/// <summary>
			/// Runs once, after every test in the "App" collection.
			/// </summary>
			public void Dispose() => TestSetup.StopServer();
		}
	}
}
