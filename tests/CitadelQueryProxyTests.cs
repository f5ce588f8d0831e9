/*
 * These tests run the proxy against the replacement web service, fed from citadel.json, and check
 * its answers against that file's traces and alarms. Through IClassFixture, xUnit builds one
 * ServerFixture for the whole test class and disposes it after the last test. Each test gets a
 * fresh instance, and so a fresh proxy, pointed at the fixture's port. The tests cover the
 * Parameters defaults and timestamps, the list queries with and without a database path, trace
 * info, resampled and raw traces, and alarms of a computer or one variable. They also cover what
 * the proxy keeps of its last exchange, and how a server error and an unreachable port surface as
 * exceptions.
 */
namespace CitadelQueryProxy.Tests
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using Xunit;

	// Starts the web service's replacement on a free loopback port with the shipped citadel.json.
	public class ServerFixture : IDisposable
	{
		public ServerFixture()
		{
			// Port 0 makes the OS pick an unused port. The listener is stopped at once so that the
			// server's HttpListener can bind that port.
			Port = FreePort();
			// citadel.json is read from the test output directory, so it must be copied there.
			Server = new CitadelServer.CitadelServer(Port, Path.Combine(AppContext.BaseDirectory, "citadel.json"));
			Server.Start();
		}

		public int Port { get; }
		public CitadelServer.CitadelServer Server { get; }

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose()
		{
			// Closing the listener makes the server's pending GetContext throw, which ends its
			// background thread.
			Server.Stop();
		}
	}

	public class CitadelQueryProxyTests : IClassFixture<ServerFixture>
	{
		private CitadelQueryProxy m_proxy;

		public CitadelQueryProxyTests(ServerFixture fixture)
		{
			m_proxy = new CitadelQueryProxy("localhost", fixture.Port.ToString());
		}

		[Fact]
		public void ParametersReadBackDefaultsAndTimestamps()
		{
			var empty = new Parameters();
			Assert.Equal(1000u, empty.MaxItems);
			Assert.True(empty.Decimate);
			Assert.Equal("", empty.DatabasePath);

			// th-TH formats dates with the Thai Buddhist calendar. Setting it as the current
			// culture checks that the timestamps read back do not depend on culture. The offsets
			// +01:00 and -03:30 check that the offset survives, not just the instant.
			CultureInfo.CurrentCulture = new CultureInfo("th-TH");
			var first = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(1));
			var last = new DateTimeOffset(2026, 1, 2, 3, 4, 5, new TimeSpan(-3, -30, 0));
			var parameters = new Parameters { FirstTimestamp = first, LastTimestamp = last };
			Assert.Equal(first, parameters.FirstTimestamp);
			Assert.Equal(first.Offset, parameters.FirstTimestamp.Offset);
			Assert.Equal(last, parameters.LastTimestamp);
			Assert.Equal(last.Offset, parameters.LastTimestamp.Offset);
		}

		[Fact]
		public void ComputersWithAndWithoutDatabasePath()
		{
			Assert.Equal(new[] { "PLANT1", "PLANT2" }, m_proxy.GetComputerList(new Parameters()));
			// By the expected lists, only PLANT1 has traces in the Line1 database.
			Assert.Equal(new[] { "PLANT1" }, m_proxy.GetComputerList(new Parameters { DatabasePath = @"C:\Citadel\Line1" }));
		}

		[Fact]
		public void DatabasesOfComputer()
		{
			Assert.Equal(new[] { @"C:\Citadel\Line1", @"C:\Citadel\Line2" }, m_proxy.GetDataBaseList("PLANT1", new Parameters()));
		}

		[Fact]
		public void TracesOfDatabase()
		{
			// Line2 holds traces of both computers, so a database path filters traces, not
			// computers.
			Assert.Equal(new[] { @"\\PLANT1\Mixer\Speed", @"\\PLANT2\Press\Force" },
				m_proxy.GetTraceList(new Parameters { DatabasePath = @"C:\Citadel\Line2" }));
		}

		[Fact]
		public void TraceInfo()
		{
			TraceInfo info = m_proxy.GetTraceInfo("PLANT2", "Press", "Force", new Parameters());
			Assert.Equal("2026-01-01T01:00:00+01:00", info.firstTimestamp);
			Assert.Equal("2026-01-01T01:01:00+01:00", info.lastTimestamp);
			// The '#', space and '/' in these names would break the URL path if sent raw. The
			// message expects them back unchanged, so the proxy must escape them and the server
			// must see exactly three segments.
			var ex = Assert.Throws<Exception>(() => m_proxy.GetTraceInfo("PLANT1", "Oven #2", "Flow m3/h", new Parameters()));
			Assert.Equal(@"Trace \\PLANT1\Oven #2\Flow m3/h not found", ex.Message);
		}

		[Fact]
		public void TraceDecimatedBelowSampleCount()
		{
			// Five samples from 00:00 to 00:08 at three points: 00:00, 00:04 and 00:08.
			Trace trace = m_proxy.GetTrace("PLANT1", "Oven", "Temp", new Parameters { MaxItems = 3 });
			Assert.Equal("2026-01-01T00:00:00+00:00", trace.firstTimestamp);
			// The five samples span 00:00 to 00:08, which is 480000 ms, and three points split
			// that into 2 steps of 240000 ms.
			Assert.Equal(240000, trace.sampleInterval);
			// Each point takes the last sample at or before its time: 00:00, then 00:04, then
			// 00:08.
			Assert.Equal(new[] { 20.5, 30.0, 31.5 }, trace.data);
		}

		[Fact]
		public void RawTraceSendsDecimateFalse()
		{
			var parameters = new Parameters { Decimate = true };
			RawTrace raw = m_proxy.GetRawTrace("PLANT1", "Mixer", "Speed", parameters);
			// The request carries decimate=false even though Decimate was set to true, so the raw
			// query overrides that parameter.
			Assert.EndsWith("/nicitadel/PLANT1/Mixer/Speed?decimate=false", m_proxy.LastRequestUrl);
			Assert.Equal(new[] { 100.0, 120.0, 90.0 }, Array.ConvertAll(raw.rawtrace, item => item.value));
			Assert.Equal("2026-01-01T00:10:00+00:00", raw.rawtrace[2].timestamp);
		}

		[Fact]
		public void AlarmsOfComputerAndOfVariable()
		{
			AlarmInfo[] ofComputer = m_proxy.GetAlarms("PLANT1", "", "", new Parameters());
			// An empty process and variable match every alarm whose URL starts with \\PLANT1\, so
			// alarm 3 belongs to another variable of PLANT1.
			Assert.Equal(new long[] { 1, 2, 3 }, Array.ConvertAll(ofComputer, alarm => alarm.refnum));
			AlarmInfo[] ofVariable = m_proxy.GetAlarms("PLANT1", "Oven", "Temp", new Parameters());
			Assert.Equal(new long[] { 1, 2 }, Array.ConvertAll(ofVariable, alarm => alarm.refnum));
			Assert.Equal(@"\\PLANT1\Oven\Temp", ofVariable[1].alarmUrl);
			Assert.Equal("2026-01-01T00:08:00+00:00", ofVariable[1].setTime);
			Assert.Equal(31.5, ofVariable[1].value);
			Assert.Equal(5u, ofVariable[1].priority);
		}

		[Fact]
		public void LastRequestAndRawAnswer()
		{
			m_proxy.GetComputerList(new Parameters());
			// BaseUrl ends so that the path name is appended directly. LastReadRawData is the
			// response body as text, here the server's JSON.
			Assert.Equal(m_proxy.BaseUrl + "computerlist", m_proxy.LastRequestUrl);
			Assert.Equal("[\"PLANT1\",\"PLANT2\"]", m_proxy.LastReadRawData);
		}

		[Fact]
		public void ServerErrorCarriesItsMessage()
		{
			var ex = Assert.Throws<Exception>(() => m_proxy.GetTraceInfo("PLANT1", "Oven", "Nothing", new Parameters()));
			Assert.Equal(@"Trace \\PLANT1\Oven\Nothing not found", ex.Message);
			// The server's error text becomes the message, and the WebException is kept as the
			// inner exception. This differs from the unreachable port below, where the
			// WebException itself is thrown.
			Assert.IsType<WebException>(ex.InnerException);
		}

		[Fact]
		public void NetworkFailureIsWebException()
		{
			// Nothing listens on a port just freed by FreePort, so the connection fails before any
			// HTTP answer.
			var proxy = new CitadelQueryProxy("localhost", ServerFixture.FreePort().ToString());
			Assert.Throws<WebException>(() => proxy.GetComputerList(new Parameters()));
		}
	}
}
