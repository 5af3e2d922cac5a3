/*
 * Pictures the wizard can show for its stages, from waiting for a device to the update's outcome,
 * plus RealImage.
 */
namespace MPUpdater.ViewModel
{
    public enum DisplayedImageEnum
    {
        ConnectDevice,
        DetectingDevice,
        InstallingDriver,
        LookingForUpdate,
        ReadingData,
        Updating,
        UpdateSucceeded,
        UpdateFailed,
        UpdateUnsupported,
        RealImage
    }
}
