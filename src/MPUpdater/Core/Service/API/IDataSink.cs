/*
 * Receives the bytes an IDevicePort delivers; WnspDeviceImpl registers itself as one.
 */
namespace MPUpdater.Core.Service.API
{
    public interface IDataSink
    {
        void ReadData(byte[] data);
    }
}
