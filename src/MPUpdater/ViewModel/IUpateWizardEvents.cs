/*
 * Navigation between the wizard's connect, update and results pages; one NavigateResults overload
 * also takes a CancellationTokenSource.
 */
using System.Threading;

namespace MPUpdater.ViewModel
{
    public interface IUpateWizardEvents : IUIEventsBase
    {
        void NavigateConnect();
        void NavigateUpdate();
        void NavigateResults(WizardResult result);
        void NavigateResults(WizardResult result, CancellationTokenSource cts);
    }
}
