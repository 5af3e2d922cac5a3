/*
 * One file produced by UnzipFromBytes; it is disposable, so callers release it after use.
 */
using System;

namespace MPUpdater.Core.Service.API
{
    public interface IUpdateFileItem : IDisposable
    {
        string Name { get; }
        string FileName { get; }
    }
}
