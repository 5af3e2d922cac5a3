/*
 * UI services for language selection, plus SelectedLanguage to report the chosen locale.
 */
namespace MPUpdater.ViewModel
{
    public interface ILanguageSelectionEvents : IUIEventsBase
    {
        void SelectedLanguage(string locale);
    }
}
