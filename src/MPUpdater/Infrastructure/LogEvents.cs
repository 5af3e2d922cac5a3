/*
 * Levels that CustomLogger.LogEvent accepts; any value other than Info or Warn is logged as an
 * error.
 */
namespace MPUpdater.Infrastructure
{
	public enum LogEvents
	{
		Info,
		Warn,
		Error
	}
}
