/*
 * A device recognised by its vendor and product ID, together with the Windows versions it supports
 * and its driver.
 */
namespace MPUpdater.Core.Service.API
{
    public class KnownDevice
    {
        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public SupportedOS SupportedOS { get; set; }
        public DriverInfo Driver { get; set; }
    }
}
