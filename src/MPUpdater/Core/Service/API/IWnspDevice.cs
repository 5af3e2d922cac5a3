/*
 * Operations on the terminal: opening and closing a port, entering service mode, querying its
 * serial number, system info and OS version, and reading or writing files with progress reports.
 * GetParamsDict and FormatParam convert param.dat text to a key-value dictionary and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace MPUpdater.Core.Service.API
{
    public interface IWnspDevice
    {
        void Open(string portName);
        void Close();
        bool EnableServiceMode(TimeSpan timeout);
        string GetDeviceSerialNumber();
        XElement GetDeviceSysInfo();
        string GetDeviceOsVersion();
        bool IsOldOsKeyValid();
        string ReadFile(string name, IProgressReport progress);
        bool WriteFile(Stream source, string name, IProgressReport progress);
        Dictionary<string, string> GetParamsDict(string text);
        string FormatParam(Dictionary<string, string> parameters, DateTime date);
    }
}
