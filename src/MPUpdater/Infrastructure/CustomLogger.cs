using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace MPUpdater.Infrastructure
{
	/// <summary>
	/// Sets up the program's log file and writes its events there.
	/// </summary>
	public static class CustomLogger
	{
		private static readonly ILog events = LogManager.GetLogger("Events");

		private static bool created;

		/// <summary>
		/// Configures log4net once, so that every logger in the program writes to MPUpdater.log in
		/// the temp folder.
		/// </summary>
		public static void CreateLogger()
		{
			if (created)
			{
				return;
			}
			created = true;

			PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
			layout.ActivateOptions();
			FileAppender appender = new FileAppender
			{
				File = Path.Combine(Path.GetTempPath(), "MPUpdater.log"),
				AppendToFile = true,
				Layout = layout,
			};
			appender.ActivateOptions();
			BasicConfigurator.Configure(appender);
		}

		/// <summary>
		/// Writes the formatted event at the given level; an Exception among the args is logged as
		/// the event's exception.
		/// </summary>
		public static void LogEvent(LogEvents level, string format, params object[] args)
		{
			string message = args.Length == 0 ? format : string.Format(format, args);
			Exception exception = args.OfType<Exception>().FirstOrDefault();
			switch (level)
			{
				case LogEvents.Info:
					events.Info(message, exception);
					break;
				case LogEvents.Warn:
					events.Warn(message, exception);
					break;
				default:
					events.Error(message, exception);
					break;
			}
		}
	}
}
