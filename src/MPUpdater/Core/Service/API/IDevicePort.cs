/*
 * Port that is opened by name, takes written bytes and passes arriving bytes to its registered
 * sinks, which is how WnspDeviceImpl uses it.
 */
namespace MPUpdater.Core.Service.API
{
    public interface IDevicePort
    {
        bool DataAvailable { get; }
        void Open(string portName);
        void Close();
        byte[] ReadAvailableData();
        void WriteData(byte[] data);
        void RegisterSink(IDataSink sink);
        void UnregisterSink(IDataSink sink);
    }
}
