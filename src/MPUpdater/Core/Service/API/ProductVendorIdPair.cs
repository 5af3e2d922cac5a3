/*
 * The product and vendor ID pair that IHardwareTasks.GetHardwareId returns.
 */
namespace MPUpdater.Core.Service.API
{
    public class ProductVendorIdPair
    {
        public int ProductId { get; set; }
        public int VendorId { get; set; }
    }
}
