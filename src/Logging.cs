using System;
using System.Diagnostics;

namespace IvyOrm
{
	/// <summary>
	/// Writes events to the options' TraceSource; nothing is written when none is set.
	/// </summary>
	internal static class Logging
	{
		public static void Log(IvyOrmOptions options, TraceEventType eventType, int id, string message, Exception exception = null)
		{
			if (options.TraceSource == null)
			{
				return;
			}

			if (exception != null)
			{
				message = message + Environment.NewLine + exception;
			}

			options.TraceSource.TraceEvent(eventType, id, message);
		}
	}
}
