/*
 * Pairs a driver file's path with its kind; each KnownDevice holds one.
 */
namespace MPUpdater.Core.Service.API
{
    public class DriverInfo
    {
        public DriverType DriverType { get; set; }
        public string Path { get; set; }
    }
}
