/*
 * UI services handed to the connect page's view model; it adds nothing to IUIEventsBase.
 */
namespace MPUpdater.ViewModel
{
    public interface IConnectPageEvents : IUIEventsBase
    {
    }
}
