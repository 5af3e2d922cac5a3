/*
 * The set of file items that UnzipFromBytes returns.
 */
using System.Collections.Generic;

namespace MPUpdater.Core.Service.API
{
    public interface IUpdateFileItems
    {
        IEnumerable<IUpdateFileItem> Items { get; }
    }
}
