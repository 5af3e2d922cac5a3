using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using MPUpdater.Core.Service.API;

namespace MPUpdater.Core.Service.Impl
{
    public class WnspDeviceImpl : IWnspDevice, IDataSink
    {
        public WnspDeviceImpl(IDevicePort port) { }
        public void Open(string portName) { throw new NotImplementedException(); }
        public void Close() { throw new NotImplementedException(); }
        public bool EnableServiceMode(TimeSpan timeout) { throw new NotImplementedException(); }
        public string GetDeviceSerialNumber() { throw new NotImplementedException(); }
        public XElement GetDeviceSysInfo() { throw new NotImplementedException(); }
        public string GetDeviceOsVersion() { throw new NotImplementedException(); }
        public bool IsOldOsKeyValid() { throw new NotImplementedException(); }
        public string ReadFile(string name, IProgressReport progress) { throw new NotImplementedException(); }
        public bool WriteFile(Stream source, string name, IProgressReport progress) { throw new NotImplementedException(); }
        public Dictionary<string, string> GetParamsDict(string text) { throw new NotImplementedException(); }
        public string FormatParam(Dictionary<string, string> parameters, DateTime date) { throw new NotImplementedException(); }
        public void ReadData(byte[] data) { throw new NotImplementedException(); }
    }
}
