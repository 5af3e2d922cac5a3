/*
 * Holds a sequence of update file items and disposes each item when it is itself disposed.
 */
using System;
using System.Collections.Generic;
using MPUpdater.Core.Service.API;

public class UpdateFileItems : IUpdateFileItems, IDisposable
{
    private IEnumerable<IUpdateFileItem> items;

    public UpdateFileItems(IEnumerable<IUpdateFileItem> items)
    {
        this.items = items;
    }

    /// <summary>
    /// The items to update
    /// </summary>
    public IEnumerable<IUpdateFileItem> Items
    {
        get { return this.items; }
    }


    #region IDisposable Members

    /// <summary>
    /// Disposes all items
    /// </summary>
    public void Dispose()
    {
        // The sequence is stored as given and enumerated here; a null sequence throws.
        foreach (IUpdateFileItem item in this.items)
        {
            item.Dispose();
        }
    }


    #endregion
}
