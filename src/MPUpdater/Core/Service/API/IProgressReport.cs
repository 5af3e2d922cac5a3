/*
 * Progress callback: SetTotalCount is called first, then Progress is called with step indexes that
 * start at 1.
 */
namespace MPUpdater.Core.Service.API
{
    public interface IProgressReport
    {
        bool Progress(int index);
        void SetTotalCount(int totalCount);
    }
}
