/*
 * Opens a file selection dialog and returns the result as a string-to-string dictionary.
 */
using System.Collections.Generic;

namespace MPUpdater.ViewModel
{
    public interface IDialogEvent
    {
        IDictionary<string, string> OpenFilesSelectionDialog();
    }
}
