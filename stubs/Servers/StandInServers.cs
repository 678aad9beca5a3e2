// Stand-in for the servers the program talks to (its data/weather file server, its licence server
// and the flight-filing service), all on one port of 127.0.0.1. Paths:
//   /data/...                 files of the data folder (manifests, databases, charts, weather zips,
//                             the access-test page, the versions list); /data/[dir/]Get/Get.aspx?<path>
//                             serves dir/<path> the same way. In Main/latest.txt and WxData/latest.txt
//                             (the release folder, then the servers to take data from) {this}
//                             stands for this server's data address.
//   /desktopmodules/...       the licence server: refuses every request (LicenceServer).
//   /filing/<Command>         the flight-filing service (FilingService).
//   /planner/<Method>         the outside flight-planning service (PlannerService).
//   /metars                   the METAR feed (MetarFeed): the folder's wx/metars.txt.
//   /timesimple.aspx          the time server: this machine's UTC time as "yyyy.MM.dd.HH.mm.ss".
//   /geocode/json?...&address= the address geocoding service (GeocodingService).
// The program is pointed here by its settings: serverOptions.txt (data server) and
// WebUpdateConstants.txt (SECURE_PROTOCOL=http://, SITE_BASEURL=127.0.0.1:<port>,
// FilingServiceUrl=http://127.0.0.1:<port>/filing/, PlannerServiceUrl, AccessTestUrl,
// ProductionVersionsUrl, TimeServerUrl, GeocodingUrl).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Servers
{
	public sealed class StandInServers : IDisposable
	{
		private readonly HttpListener _listener = new HttpListener();
		private readonly Thread _thread;

		public int Port { get; }
		public string DataFolder { get; }
		public FilingService Filing { get; }
		public LicenceServer Licence { get; } = new LicenceServer();
		public PlannerService Planner { get; }
		public GeocodingService Geocoding { get; }

		/// <summary>The base URL of the data server, as serverOptions.txt wants it.</summary>
		public string DataBaseUrl { get { return "http://127.0.0.1:" + Port + "/data/"; } }
		public string FilingBaseUrl { get { return "http://127.0.0.1:" + Port + "/filing/"; } }

		/// <summary>What stands for this server in latest.txt; the program adds "http://" and "/".</summary>
		public const string ThisServer = "{this}";

		/// <summary>Starts on the given port (0: a free one) serving dataFolder.</summary>
		public StandInServers(string dataFolder, int port = 0)
		{
			DataFolder = Path.GetFullPath(dataFolder);
			Filing = new FilingService(DataFolder);
			Planner = new PlannerService(DataFolder);
			Geocoding = new GeocodingService(DataFolder);
			Port = port != 0 ? port : _FindFreePort();
			_listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
			_listener.Start();
			_thread = new Thread(_Serve) { IsBackground = true, Name = "StandInServers" };
			_thread.Start();
		}

		/// <summary>
		/// The lines of WebUpdateConstants.txt that point the program's server addresses here.
		/// </summary>
		public string GetWebUpdateConstants()
		{
			return "SECURE_PROTOCOL=http://\n"
				+ "SITE_BASEURL=127.0.0.1:" + Port + "\n"
				+ "FilingServiceUrl=" + FilingBaseUrl + "\n"
				+ "PlannerServiceUrl=http://127.0.0.1:" + Port + "/planner/\n"
				+ "DataServerUrl=" + DataBaseUrl + "\n"
				+ "AccessTestUrl=" + DataBaseUrl + "accesstest.htm\n"
				+ "ProductionVersionsUrl=" + DataBaseUrl + "CurrentProductionVersions.txt\n"
				+ "TimeServerUrl=http://127.0.0.1:" + Port + "/timesimple.aspx\n"
				+ "GeocodingUrl=http://127.0.0.1:" + Port + "/geocode/json?key=\n";
		}

		private static int _FindFreePort()
		{
			var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		private void _Serve()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = _listener.GetContext(); }
				catch { return; }
				ThreadPool.QueueUserWorkItem(_ => _Handle(ctx));
			}
		}

		private void _Handle(HttpListenerContext ctx)
		{
			try
			{
				string path = ctx.Request.Url.AbsolutePath;
				string body = "";
				if (ctx.Request.HasEntityBody)
					using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
						body = reader.ReadToEnd();

				if (path == "/metars")
					_Reply(ctx, 200, "application/json", MetarFeed.Answer(DataFolder));
				else if (path.StartsWith("/data/", StringComparison.Ordinal))
					_ServeFile(ctx, path.Substring("/data/".Length));
				else if (path.StartsWith("/desktopmodules/", StringComparison.OrdinalIgnoreCase))
					_Reply(ctx, 200, "application/json", Licence.Answer(path, body));
				else if (path.StartsWith("/filing/", StringComparison.Ordinal))
					_Reply(ctx, 200, "application/json", Filing.Answer(path.Substring("/filing/".Length), body));
				else if (path.StartsWith("/planner/", StringComparison.Ordinal))
				{
					string answer = Planner.Answer(path.Substring("/planner/".Length), body, ctx.Request.Cookies["session"]?.Value, out string setCookie);
					if (setCookie != null)
						ctx.Response.SetCookie(new Cookie("session", setCookie, "/"));
					_Reply(ctx, 200, "application/json", answer);
				}
				else if (path == "/timesimple.aspx")
					_Reply(ctx, 200, "text/plain", DateTime.UtcNow.ToString("yyyy.MM.dd.HH.mm.ss"));
				else if (path == "/geocode/json")
					_Reply(ctx, 200, "application/json", Geocoding.Answer(ctx.Request.QueryString["address"]));
				else
					_Reply(ctx, 404, "text/plain", "Not found");
			}
			catch (Exception e)
			{
				try { _Reply(ctx, 500, "text/plain", e.Message); }
				catch { }
			}
		}

		private void _ServeFile(HttpListenerContext ctx, string relPath)
		{
			// Get.aspx serves the path in its query from the folder it sits in (the program puts it
			// after whichever base URL it uses, e.g. /data/wx/Get/Get.aspx?wxdata/...).
			if (relPath == "Get/Get.aspx" || relPath.EndsWith("/Get/Get.aspx", StringComparison.Ordinal))
				relPath = relPath.Substring(0, relPath.Length - "Get/Get.aspx".Length)
					+ Uri.UnescapeDataString(ctx.Request.Url.Query.TrimStart('?'));
			string full = Path.GetFullPath(Path.Combine(DataFolder, Uri.UnescapeDataString(relPath)));
			if (!full.StartsWith(DataFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(full))
			{
				_Reply(ctx, 404, "text/plain", "Not found: " + relPath);
				return;
			}
			byte[] bytes = File.ReadAllBytes(full);
			if (Path.GetFileName(full) == "latest.txt")
				bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace(ThisServer, "127.0.0.1:" + Port + "/data"));
			ctx.Response.StatusCode = 200;
			ctx.Response.ContentType = "application/octet-stream";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}

		private static void _Reply(HttpListenerContext ctx, int status, string contentType, string text)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = contentType;
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}

		public void Dispose()
		{
			try { _listener.Stop(); _listener.Close(); }
			catch { }
		}
	}
}
