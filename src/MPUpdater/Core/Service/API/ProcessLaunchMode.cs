/*
 * The launch mode that IConfiguration.GetLaunchMode reports for the current run.
 */
namespace MPUpdater.Core.Service.API
{
    public enum ProcessLaunchMode
    {
        Initial,
        Restart1
    }
}
