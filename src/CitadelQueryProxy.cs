/*
 * Wraps an HTTP JSON service under the "/nicitadel/" path on a given host and port. Each Get
 * method builds a URL from BaseUrl, URL-encoded path segments and a query string made from a
 * Parameters object, fetches it with WebRequest, and deserializes the body with Newtonsoft.Json
 * into string arrays or the structs below. The URL and the raw body of the most recent call are
 * kept in fields that every call overwrites, so LastRequestUrl and LastReadRawData describe only
 * the last request. Parameters stores query values as strings and converts them through typed
 * properties.
 */
namespace CitadelQueryProxy
{
	using Newtonsoft.Json;
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Text.RegularExpressions;
	using System.Web;

	public class CitadelQueryProxy
	{
		public CitadelQueryProxy(string host, string port)
		{
			ServerHost = host;
			ServerPort = port;
		}


		public CitadelQueryProxy()
		{}

		private string m_rawdata;
        private string m_url;

        public string ServerHost { get; set; }
		public string ServerPort { get; set; }

		public string BaseUrl
		{
			get
			{
				// Ends with a slash so each Get method can append its route directly.
				return "http://" + ServerHost + ":" + ServerPort + @"/nicitadel/";
			}
		}

		public string LastReadRawData
		{
			get { return m_rawdata; }
		}

		public string LastRequestUrl
		{
			get { return m_url; }
		}

		/// <summary>
		/// Builds "?k1=v1&amp;k2=v2&amp;" and then drops the last character. With two entries,
		/// maxItems=10 and decimate=false, this gives "?maxItems=10&amp;decimate=false" in the
		/// dictionary's enumeration order. With no entries only "?" is built, and trimming it
		/// yields an empty string.
		/// </summary>
		private string prepareParams(Parameters parameter)
		{
			string parms = @"?";
			foreach (KeyValuePair<string, string> p in parameter.param)
			{
				parms += HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(p.Value) + "&";
			}

			return parms.Substring(0, parms.Length-1);
		}

        /// <summary>
        /// If the server replies with an error status, the WebException carries a response, and its
        /// body becomes the message of a new Exception that keeps the original as its inner
        /// exception. If there is no response, as in a connection failure, the original exception
        /// is rethrown.
        /// </summary>
        private string RequestData(string url)
        {
            var req = WebRequest.Create(url);

            string responseText;

			try
			{
				using (var response = req.GetResponse())
				{
					responseText = new StreamReader(response.GetResponseStream()).ReadToEnd();
				}
			}
			catch (WebException ex)
			{
				if (ex.Response != null)
				{
					using (ex.Response)
						throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(), ex);
				}
				else
					throw;
			}

            return responseText;
        }

		public string [] GetComputerList(Parameters parameter)
		{
			// m_url is set before the request, so LastRequestUrl shows the failing URL if
			// RequestData throws. m_rawdata then still holds the previous call's body.
			m_url = BaseUrl + @"computerlist";

			m_url += prepareParams(parameter);

			m_rawdata = RequestData(m_url);

			return JsonConvert.DeserializeObject<string[]>(m_rawdata);
		}

		public string [] GetDataBaseList(string machine, Parameters parameter)
		{
			m_url = BaseUrl + @"databaselist/" + HttpUtility.UrlEncode(machine);
			
			m_url += prepareParams(parameter);

			m_rawdata = RequestData(m_url);

			return JsonConvert.DeserializeObject<string[]>(m_rawdata);
		}

		public string[] GetTraceList(Parameters parameter)
		{
			m_url = BaseUrl + @"tracelist";

			m_url += prepareParams(parameter);

			m_rawdata = RequestData(m_url);

			return JsonConvert.DeserializeObject<string[]>(m_rawdata);
		}

		public TraceInfo GetTraceInfo(string computer, string process, string variable, Parameters parameter)
		{
			m_url = BaseUrl + @"info/" + HttpUtility.UrlEncode(computer) + @"/" + HttpUtility.UrlEncode(process) + @"/" + HttpUtility.UrlEncode(variable);

			m_url += prepareParams(parameter);

			m_rawdata = RequestData(m_url);

			return JsonConvert.DeserializeObject<TraceInfo>(m_rawdata);
		}

		public Trace GetTrace(string computer, string process, string variable, Parameters parameter)
		{
			m_url = BaseUrl + @"trace/" + HttpUtility.UrlEncode(computer) + @"/" + HttpUtility.UrlEncode(process) + @"/" + HttpUtility.UrlEncode(variable);

			m_url += prepareParams(parameter);

			m_rawdata = RequestData(m_url);

			return JsonConvert.DeserializeObject<Trace>(m_rawdata);
		}

		public RawTrace GetRawTrace(string computer, string process, string variable, Parameters parameter)
		{
			// Changes the caller's Parameters object, so Decimate stays false after this call.
			// This route has no name segment: the computer name follows the base URL directly.
			parameter.Decimate = false;

			m_url = BaseUrl + HttpUtility.UrlEncode(computer) + @"/" + HttpUtility.UrlEncode(process) + @"/" + HttpUtility.UrlEncode(variable);

			m_url += prepareParams(parameter);

			m_rawdata = RequestData(m_url);

			return JsonConvert.DeserializeObject<RawTrace>(m_rawdata);
		}

		public AlarmInfo[] GetAlarms(string computer, string process, string variable, Parameters parameter)
		{
			m_url = BaseUrl + @"alarms/" + HttpUtility.UrlEncode(computer);

			// The variable is appended only when the process is non-empty, so an empty process
			// ends the path after the computer.
			if (process != "")
			{
				m_url += @"/" + HttpUtility.UrlEncode(process);
				if (variable != "")
					m_url += @"/" + HttpUtility.UrlEncode(variable);
			}

			m_url += prepareParams(parameter);

			m_rawdata = RequestData(m_url);

			return JsonConvert.DeserializeObject<AlarmInfo[]>(m_rawdata);
		}
	}

	public class AlarmInfo
    {
        public String alarmUrl { get; set; }
        public String setTime { get; set; }
        public String setUser { get; set; }
        public String ackTime { get; set; }
        public String ackUser { get; set; }
        public String clearTime { get; set; }
        public String clearUser { get; set; }
        public Double setPoint { get; set; }
        public Double value { get; set; }
        public UInt32 priority { get; set; }
        public String alarmArea { get; set; }
        public String alarmDescription { get; set; }
        public String ackComment { get; set; }
        public Boolean isEvent { get; set; }
        public Int64 refnum { get; set; }
    }

	public class Parameters
    {
		/// <summary>
		/// Keys are the literal query-string names sent to the server.
		/// </summary>
		internal IDictionary<string, string> param = new Dictionary<string, string>();

		private string serializeTime(DateTimeOffset time)
		{
			// For 2020-01-02 03:04:05 at +01:00 this writes "2020-01-02T03:04:05+01:00". Fractions
			// of a second are dropped.
			return time.ToString(@"yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
		}

		private DateTimeOffset deserializeTime(string rfcStr)
		{
			// Accepts only whole-second times with a numeric offset such as
			// "2020-01-02T03:04:05+01:00", the shape serializeTime writes. The sign group is glued
			// to the hours and to the minutes, so "-03:30" parses as -3 hours and -30 minutes.
			Regex regex = new Regex(@"(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2}):(\d{2})([\+-])(\d{1,2}):(\d{2})");
            Match m = regex.Match(rfcStr);

			// On text that does not match, the groups are empty and int.Parse throws
			// FormatException.
			return new DateTimeOffset(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), 
				int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value), int.Parse(m.Groups[6].Value),
				new TimeSpan(int.Parse(m.Groups[7].Value + m.Groups[8].Value), int.Parse(m.Groups[7].Value + m.Groups[9].Value), 0));
		}

		public string DatabasePath
		{
			get { if (param.ContainsKey("dbpath")) return param["dbpath"]; else return ""; }
			// Add throws ArgumentException if this property is set a second time on the same
			// instance. Decimate is the only setter that uses the indexer and can be reassigned.
			set { param.Add(@"dbpath", value); }
		}

		public string output_format
		{
			get { if (param.ContainsKey(@"OUTPUT_FORMAT")) return param[@"OUTPUT_FORMAT"]; else return ""; }
			set { param.Add(@"OUTPUT_FORMAT", value); }
		}

		public DateTimeOffset FirstTimestamp
		{
			// When unset, this returns the default DateTimeOffset, which is year 1 with a zero
			// offset.
			get { if (param.ContainsKey(@"start")) return deserializeTime(param["start"]); else return new DateTimeOffset(); }
			set { param.Add(@"start", serializeTime(value)); }
		}

		public DateTimeOffset LastTimestamp
		{
			get { if (param.ContainsKey(@"end")) return deserializeTime(param["end"]); else return new DateTimeOffset(); }
			set { param.Add(@"end", serializeTime(value)); }
		}

		public UInt32 MaxItems
		{
			// The 1000 default is only reported here. It is not stored in param, so it is never
			// sent to the server.
			get { if (param.ContainsKey(@"maxItems")) return UInt32.Parse(param["maxItems"]); else return 1000; }
			set { param.Add(@"maxItems", value.ToString()); }
		}

		public bool Decimate
		{
			get { if (param.ContainsKey(@"decimate")) return bool.Parse(param["decimate"]); else return true; }
			// Stored lowercase as "true" or "false", and bool.Parse reads it back. An unset value
			// reads as true but is not sent.
			set { param[@"decimate"] = value.ToString().ToLower(); }
		}
	}

	public struct Trace
	{
		public string firstTimestamp;
		public int sampleInterval;
		public double [] data;
	}

	public struct TraceInfo
	{
		public string firstTimestamp;
		public string lastTimestamp;
	}

	public struct RawTrace
	{
		/// <summary>
		/// Matches a JSON object whose "rawtrace" key holds the array of timestamp and value items.
		/// </summary>
		public RawTraceItem [] rawtrace;
	}

	public struct RawTraceItem
	{
		public string timestamp;
		public double value;
	}
}
