/*
 * Tests WnspDeviceImpl against a TerminalStandIn that keeps its files in a dictionary and can be
 * switched off. A device must be opened on a port name and put into service mode before it can
 * read the terminal's identity or write files. Writes are checked for content and progress
 * reports, and parameter files are checked for how they merge. Two more tests check timing and
 * failure: entering service mode on a silent terminal, and writing to a port that has been closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using MPUpdater.Core.Service.API;
using MPUpdater.Core.Service.Impl;
using MPUpdater.ViewModel;
using Xunit;

namespace MPUpdater.Tests
{
    public class WnspDeviceTests
    {
        /// <summary>
        /// Records every SetTotalCount and Progress call in the order they arrive, and Progress
        /// always answers true.
        /// </summary>
        private class ProgressRecorder : IProgressReport
        {
            public readonly List<int> Totals = new List<int>();
            public readonly List<int> Indexes = new List<int>();

            public bool Progress(int index)
            {
                this.Indexes.Add(index);
                return true;
            }

            public void SetTotalCount(int totalCount)
            {
                this.Totals.Add(totalCount);
            }
        }

        private static TerminalStandIn NewTerminal()
        {
            // These are the serial, application version and OS version the identity test expects,
            // and the true value is what IsOldOsKeyValid reports.
            return new TerminalStandIn("000123456", "2.4.1", "7.0.3", true);
        }

        private static WnspDeviceImpl OpenInServiceMode(TerminalStandIn terminal)
        {
            // As the kernel makes it, but over the stand-in instead of DeviceComPortImpl.
            WnspDeviceImpl device = new WnspDeviceImpl(terminal);
            device.Open("COM7");
            // Gives the terminal up to five seconds to answer the service-mode request.
            Assert.True(device.EnableServiceMode(TimeSpan.FromSeconds(5.0)));
            return device;
        }

        [Fact]
        public void ReadsTheTerminalsIdentityInServiceMode()
        {
            WnspDeviceImpl device = OpenInServiceMode(NewTerminal());
            try
            {
                Assert.Equal("000123456", device.GetDeviceSerialNumber());
                XElement xSysInfo = device.GetDeviceSysInfo();
                // The application version comes from the sysinfo XML at Application/Version, not
                // from a dedicated getter.
                Assert.Equal("2.4.1", (string)xSysInfo.XPathEvaluate("string(Application/Version)"));
                Assert.Equal("7.0.3", device.GetDeviceOsVersion());
                Assert.True(device.IsOldOsKeyValid());
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void CorrectParamDatFileMergesTheUpdateOverTheTerminalsParamDat()
        {
            TerminalStandIn terminal = NewTerminal();
            // The objects are built by hand so the resolver and the page share this one device,
            // and with it the terminal's files.
            var config = new MPUpdater.Service.Impl.ConfigurationServiceImpl();
            WnspDeviceImpl device = new WnspDeviceImpl(terminal);
            var resolver = new UpdateResolverServiceImpl(config, device);
            var hardwareTasks = new HardwareTasksImpl(config);
            var page = new UpdatePageVM(hardwareTasks, device, resolver, config);
            IUpdateFileItems items = resolver.UnzipFromBytes(MPUpdater.Properties.Resources.APP_UPDATE_CASTLES_MP200);
            try
            {
                IUpdateFileItem updateItem = items.Items.Single(x => x.Name == "param.dat.update");
                Dictionary<string, string> update = device.GetParamsDict(File.ReadAllText(updateItem.FileName, Encoding.Default));
                // One key shared with the update, under another value, and one the update lacks.
                string sharedKey = update.Keys.First();
                // The terminal's param.dat is set before Open: a comment line, the shared key with
                // a different value, and a key the update lacks.
                terminal.Files["param.dat"] = Encoding.Default.GetBytes("; param.dat\r\n" + sharedKey + "=terminal value\r\nTERMINAL_ONLY=kept\r\n");
                device.Open("COM7");
                Assert.True(device.EnableServiceMode(TimeSpan.FromSeconds(5.0)));

                // CorrectParamDatFile reads the terminal's param.dat and lays the update over it,
                // so the device must already be in service mode.
                Dictionary<string, string> merged = device.GetParamsDict(page.CorrectParamDatFile(items));

                // If the update has N keys, the result has N+1: every update key with its update
                // value, including the shared key, plus TERMINAL_ONLY.
                Assert.Equal(update.Count + 1, merged.Count);
                Assert.Equal("kept", merged["TERMINAL_ONLY"]);
                foreach (KeyValuePair<string, string> pair in update)
                {
                    Assert.Equal(pair.Value, merged[pair.Key]);
                }
            }
            finally
            {
                device.Close();
                // Each extracted item is disposed here, because the list itself is never disposed.
                foreach (IUpdateFileItem item in items.Items)
                {
                    item.Dispose();
                }
            }
        }

        [Fact]
        public void WriteFileStoresTheStreamAndReportsEveryChunk()
        {
            TerminalStandIn terminal = NewTerminal();
            WnspDeviceImpl device = OpenInServiceMode(terminal);
            try
            {
                // ChunkSize*3 + 100 bytes fill three whole chunks and a fourth chunk of 100 bytes,
                // so one total of 4 and the 1-based indexes 1 to 4 are reported.
                byte[] content = Enumerable.Range(0, WnspDeviceImpl.ChunkSize * 3 + 100).Select(i => (byte)i).ToArray();
                ProgressRecorder progress = new ProgressRecorder();

                Assert.True(device.WriteFile(new MemoryStream(content), "ap_01_app.bin", progress));

                Assert.Equal(content, terminal.Files["ap_01_app.bin"]);
                Assert.Equal(new[] { 4 }, progress.Totals);
                Assert.Equal(new[] { 1, 2, 3, 4 }, progress.Indexes);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void ServiceModeTimesOutOnASilentTerminalAndWritesNeedServiceMode()
        {
            TerminalStandIn terminal = NewTerminal();
            WnspDeviceImpl device = new WnspDeviceImpl(terminal);
            device.Open("COM7");
            try
            {
                // The terminal is switched off so the request gets no answer, and the call must
                // use the whole second before giving up.
                terminal.SwitchedOn = false;
                DateTime start = DateTime.UtcNow;
                Assert.False(device.EnableServiceMode(TimeSpan.FromSeconds(1.0)));
                Assert.True(DateTime.UtcNow - start >= TimeSpan.FromSeconds(1.0));

                // The terminal answers again, yet the write fails because service mode was never
                // entered; passing null progress is accepted.
                terminal.SwitchedOn = true;
                Assert.False(device.WriteFile(new MemoryStream(new byte[] { 1, 2, 3 }), "param.dat", null));
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void AWriteAfterCloseReopensTheLastPort()
        {
            var port = new DeviceComPortImpl();
            // There is no COM7 here, so opening it fails, and so must the reopen.
            Assert.Throws<IOException>(() => port.Open("COM7"));
            port.Close();
            // Close keeps the last port name, so WriteData tries to reopen COM7 and fails the same
            // way Open did.
            Assert.Throws<IOException>(() => port.WriteData(new byte[] { WnspDeviceImpl.Stx }));
        }
    }
}
