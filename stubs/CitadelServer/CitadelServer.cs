// Stands in for the historian's web service at http://HOST:PORT/nicitadel/, which can't be had
// here: every answer is computed from the traces and alarms of a JSON file and the query.
namespace CitadelServer
{
	using Newtonsoft.Json;
	using Newtonsoft.Json.Linq;
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Text;
	using System.Threading;

	public class CitadelServer
	{
		private HttpListener m_listener = new HttpListener();
		private Data m_data;

		public CitadelServer(int port, string dataFile)
		{
			m_data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile),
				new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
			m_listener.Prefixes.Add("http://localhost:" + port + "/nicitadel/");
		}

		public static void Main(string[] args)
		{
			var server = new CitadelServer(int.Parse(args[0]),
				args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "citadel.json"));
			server.Start();
			Console.WriteLine("Listening on " + string.Join(" ", server.m_listener.Prefixes));
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			m_listener.Start();
			new Thread(() =>
			{
				while (m_listener.IsListening)
				{
					HttpListenerContext context;
					try { context = m_listener.GetContext(); }
					catch (HttpListenerException) { return; }
					catch (ObjectDisposedException) { return; }
					int status = 200;
					string body;
					try { body = JsonConvert.SerializeObject(Answer(context.Request)); }
					catch (Exception ex) { status = ex is QueryException q ? q.Status : 400; body = ex.Message; }
					byte[] bytes = Encoding.UTF8.GetBytes(body);
					context.Response.StatusCode = status;
					context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
					context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			m_listener.Close();
		}

		private object Answer(HttpListenerRequest request)
		{
			var query = request.QueryString;
			string format = query["OUTPUT_FORMAT"];
			if (format != null && !format.Equals("JSON", StringComparison.OrdinalIgnoreCase))
				throw new QueryException(400, "Unsupported OUTPUT_FORMAT: " + format + "; only JSON is written");
			DateTimeOffset start = query["start"] == null ? DateTimeOffset.MinValue : parseTime(query["start"]);
			DateTimeOffset end = query["end"] == null ? DateTimeOffset.MaxValue : parseTime(query["end"]);
			Func<string, bool> inRange = time => parseTime(time) >= start && parseTime(time) <= end;
			int maxItems = query["maxItems"] == null ? 1000 : (int)UInt32.Parse(query["maxItems"]);
			bool decimate = query["decimate"] == null || bool.Parse(query["decimate"]);
			string dbpath = query["dbpath"];
			var traces = m_data.traces.Where(t => dbpath == null || t.database == dbpath);

			string path = request.Url.AbsolutePath.Substring("/nicitadel/".Length).TrimEnd('/');
			string[] seg = path.Split('/').Select(WebUtility.UrlDecode).ToArray();

			if (path == "computerlist")
				return traces.Select(t => t.computer).Distinct();
			if (path == "tracelist")
				return traces.Select(t => @"\\" + t.computer + @"\" + t.process + @"\" + t.variable);
			if (seg.Length == 2 && seg[0] == "databaselist")
				return traces.Where(t => t.computer == seg[1]).Select(t => t.database).Distinct();
			if (seg.Length >= 2 && seg.Length <= 4 && seg[0] == "alarms")
			{
				string url = @"\\" + string.Join(@"\", seg.Skip(1));
				return m_data.alarms.Where(a => ((string)a["alarmUrl"] + @"\").StartsWith(url + @"\", StringComparison.Ordinal)
					&& inRange((string)a["setTime"])).Take(maxItems);
			}
			if (seg.Length == 3 || (seg.Length == 4 && (seg[0] == "info" || seg[0] == "trace")))
			{
				string[] name = seg.Skip(seg.Length - 3).ToArray();
				TraceData trace = traces.FirstOrDefault(t => t.computer == name[0] && t.process == name[1] && t.variable == name[2]);
				if (trace == null)
					throw new QueryException(404, @"Trace \\" + string.Join(@"\", name) + " not found");
				if (seg.Length == 4 && seg[0] == "info")
					return new { firstTimestamp = trace.samples.First().timestamp, lastTimestamp = trace.samples.Last().timestamp };
				var samples = trace.samples.Where(s => inRange(s.timestamp)).ToList();
				if (seg.Length == 3)
					return new { rawtrace = samples.Take(maxItems) };
				return resample(samples, decimate ? Math.Min(samples.Count, maxItems) : samples.Count);
			}
			throw new QueryException(404, "No such path: " + request.Url.AbsolutePath);
		}

		// n points evenly spaced from the first sample to the last; each holds the value of the
		// last sample at or before its time.
		private static object resample(List<Sample> samples, int n)
		{
			if (n == 0)
				return new { firstTimestamp = (string)null, sampleInterval = 0, data = new double[0] };
			DateTimeOffset first = parseTime(samples[0].timestamp);
			long interval = n > 1 ? (long)(parseTime(samples[samples.Count - 1].timestamp) - first).TotalMilliseconds / (n - 1) : 0;
			var data = Enumerable.Range(0, n).Select(i => samples.Last(s => parseTime(s.timestamp) <= first.AddMilliseconds(i * interval)).value);
			return new { firstTimestamp = samples[0].timestamp, sampleInterval = interval, data = data };
		}

		private static DateTimeOffset parseTime(string time)
		{
			return DateTimeOffset.Parse(time, CultureInfo.InvariantCulture);
		}

		private class QueryException : Exception
		{
			public QueryException(int status, string message) : base(message) { Status = status; }
			public int Status { get; }
		}

		private class Data
		{
			public List<TraceData> traces { get; set; }
			public List<JObject> alarms { get; set; }
		}

		private class TraceData
		{
			public string computer { get; set; }
			public string database { get; set; }
			public string process { get; set; }
			public string variable { get; set; }
			public List<Sample> samples { get; set; }
		}

		private class Sample
		{
			public string timestamp { get; set; }
			public double value { get; set; }
		}
	}
}
