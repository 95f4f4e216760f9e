// Stand-in for the rules web service: an HttpListener on a loopback URL that answers
// GET settings/{organization id} with the rule list stored for that id in <folder>/<id>.json,
// wrapped as {"id", "org", "data_type", "raw_data"}, and 404 where no file is stored.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace RulesService
{
	public sealed class RulesServer : IDisposable
	{
		public const string DefaultPrefix = "http://127.0.0.1:5080/";

		private readonly HttpListener _listener = new HttpListener();
		private readonly string _folder;
		private volatile bool _stopped;

		public RulesServer(string prefix, string folder)
		{
			_folder = folder;
			_listener.Prefixes.Add(prefix);
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception) when (_stopped)
				{
					return;
				}
				Answer(context);
			}
		}

		private void Answer(HttpListenerContext context)
		{
			var segments = context.Request.Url.Segments;
			var file = context.Request.HttpMethod == "GET" && segments.Length >= 2 && segments[segments.Length - 2] == "settings/" &&
			           Guid.TryParse(segments[segments.Length - 1], out var org)
				? Path.Combine(_folder, $"{org}.json")
				: null;
			if (file == null || !File.Exists(file))
			{
				context.Response.StatusCode = 404;
				context.Response.Close();
				return;
			}

			// One record per organization, so its id is always 1.
			var body = JsonConvert.SerializeObject(new
			{
				id = 1,
				org = Path.GetFileNameWithoutExtension(file),
				data_type = "auto_adding_dishes",
				raw_data = File.ReadAllText(file)
			});
			context.Response.ContentType = "application/json";
			context.Response.Close(Encoding.UTF8.GetBytes(body), false);
		}

		public void Dispose()
		{
			_stopped = true;
			_listener.Close();
		}
	}

	public static class Program
	{
		public static void Main(string[] args)
		{
			var prefix = args.Length > 0 ? args[0] : RulesServer.DefaultPrefix;
			var folder = Path.GetFullPath(args.Length > 1 ? args[1] : "rules");
			using (new RulesServer(prefix, folder))
			{
				Console.WriteLine($"Rules service listening on {prefix}, serving {folder}/<organization id>.json; Ctrl+C stops it.");
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
