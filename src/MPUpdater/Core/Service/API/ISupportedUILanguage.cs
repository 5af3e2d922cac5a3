/*
 * One selectable UI language, given by its culture code, icon resource and intro text.
 */
namespace MPUpdater.Core.Service.API
{
    public interface ISupportedUILanguage
    {
        string CultureCode { get; }
        string IconResource { get; }
        string IntroText { get; }
    }
}
