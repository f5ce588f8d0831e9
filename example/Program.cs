// Prints what the historian at HOST PORT holds: dotnet run --project example -- HOST PORT
using CitadelQueryProxy;
using System;

// args[0] and args[1] are read before the try, so running with fewer than two arguments ends in an
// unhandled exception, not in the message printed below.
var proxy = new CitadelQueryProxy.CitadelQueryProxy(args[0], args[1]);
try
{
	// The computer list is fetched once and reused by the alarm loop at the end.
	string[] computers = proxy.GetComputerList(new Parameters());
	Console.WriteLine("Computers: " + string.Join(", ", computers));
	foreach (string computer in computers)
		Console.WriteLine("Databases of " + computer + ": " + string.Join(", ", proxy.GetDataBaseList(computer, new Parameters())));

	foreach (string name in proxy.GetTraceList(new Parameters()))
	{
		// A trace is named \\computer\process\variable.
		string[] part = name.TrimStart('\\').Split('\\');
		// A name with fewer than three parts throws here, and the catch below then ends the whole
		// listing.
		TraceInfo info = proxy.GetTraceInfo(part[0], part[1], part[2], new Parameters());
		Console.WriteLine(name + ": " + info.firstTimestamp + " to " + info.lastTimestamp);

		// MaxItems caps how many evenly spaced points come back; the tests get three points when
		// MaxItems is 3.
		Trace trace = proxy.GetTrace(part[0], part[1], part[2], new Parameters { MaxItems = 5 });
		Console.WriteLine("  from " + trace.firstTimestamp + " every " + trace.sampleInterval + " ms: " + string.Join(", ", trace.data));

		foreach (RawTraceItem item in proxy.GetRawTrace(part[0], part[1], part[2], new Parameters()).rawtrace)
			Console.WriteLine("  " + item.timestamp + " " + item.value);
	}

	// Empty process and variable ask for every alarm under the computer, as the tests show.
	foreach (string computer in computers)
		foreach (AlarmInfo alarm in proxy.GetAlarms(computer, "", "", new Parameters()))
			Console.WriteLine("Alarm " + alarm.alarmUrl + " set " + alarm.setTime + " value " + alarm.value + " priority " + alarm.priority);
}
catch (Exception ex)
{
	Console.WriteLine(ex.Message);
}
