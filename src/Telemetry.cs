namespace Plugins
{
	using Microsoft.ApplicationInsights;
	using Microsoft.ApplicationInsights.Extensibility;
	using System;

	/// <summary>
	/// Application Insights events and exceptions of the plug-in. No instrumentation key is set,
	/// so nothing is sent.
	/// </summary>
	static class Telemetry
	{
		private static readonly TelemetryClient client = new TelemetryClient(new TelemetryConfiguration());

		public static void TrackEvent(string name)
		{
			client.TrackEvent(name);
		}

		public static void TrackException(Exception exception)
		{
			client.TrackException(exception);
		}

		public static void Flush()
		{
			client.Flush();
		}
	}
}
