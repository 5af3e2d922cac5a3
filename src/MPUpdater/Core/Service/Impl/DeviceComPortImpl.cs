/*
 * Wraps a SerialPort opened at 115200 baud, 8 data bits, no parity and one stop bit, and forwards
 * incoming bytes to one registered sink. DataReceived fires on the port's own thread, where
 * com_DataReceived reads the buffered bytes under the sync lock and hands them to the sink. Close
 * and UnregisterSink take the same lock. Close discards the SerialPort, and InitPort creates a
 * fresh one when Open or WriteData next needs it.
 */
using System;
using MPUpdater.Core.Service.API;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;

namespace MPUpdater.Core.Service.Impl
{
    public class DeviceComPortImpl : IDevicePort
    {
        private SerialPort com;
        private IDataSink sink;
        private string portName;
        // Guards sink and com against the port's thread in com_DataReceived.
        private readonly object sync = new object();

        public DeviceComPortImpl() { }

        private void InitPort()
        {
            // Runs only while com is null, so each SerialPort gets its handler attached once.
            Debug.Assert(this.com == null);
            this.com = new SerialPort();
            // The SerialPort throws TimeoutException if a Write blocks longer than 3000 ms.
            this.com.WriteTimeout = 3000;
            this.com.DataReceived += new SerialDataReceivedEventHandler(com_DataReceived);
        }

        void com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (this.sync)
            {
                // Close or UnregisterSink may have cleared these fields just before the lock was
                // taken.
                if (sink != null && this.com != null)
                {
                    this.sink.ReadData(ReadAvailableData());
                }
            }
        }

        public bool DataAvailable
        {
            get 
            {
                return (this.com.BytesToRead > 0);
            }
        }

        public void Close()
        {
            lock (this.sync)
            {
                try
                {
                    if (this.com != null)
                    {
                        this.com.Close();
                        this.com.DataReceived -= new SerialDataReceivedEventHandler(com_DataReceived);
                        this.com.Dispose();
                        // With com null, the next Open or WriteData builds a new SerialPort
                        // through InitPort.
                        this.com = null;
                    }
                }
                catch
                {
                }
            }
        }

        public void Open(string portName)
        {
            // The existing SerialPort is closed and reused so its settings can be changed.
            if (this.com != null && this.com.IsOpen)
            {
                this.com.Close();
            }

            if (this.com == null)
            {
                InitPort();
            }

            this.portName = portName;
            this.com.PortName = portName;
            this.com.BaudRate = 115200;
            this.com.Handshake = Handshake.None;
            this.com.Parity = Parity.None;
            this.com.DataBits = 8;
            this.com.StopBits = StopBits.One;
            this.com.Open();
        }

        public byte[] ReadAvailableData()
        {
            int bytesToRead = this.com.BytesToRead;
            byte[] buffer = new byte[bytesToRead];
            if (bytesToRead > 0)
            {
                // Read can return fewer bytes than requested, so the array is trimmed to the count
                // read. For example, 10 expected and 6 read gives a 6-byte array. With nothing
                // buffered, an empty array is returned.
                Array.Resize(ref buffer, this.com.Read(buffer, 0, bytesToRead));
            }
            return buffer;
        }

        public void RegisterSink(IDataSink sink)
        {
            // A second registration throws, even for the same sink; call UnregisterSink first.
            if (this.sink != null)
            {
                throw new InvalidOperationException("Only a single sink is allowed");
            }

            this.sink = sink;
        }

        public void UnregisterSink(IDataSink sink)
        {
            lock (this.sync)
            {
                if (this.sink != sink)
                {
                    throw new InvalidOperationException("Specified sink is not registered");
                }
                this.sink = null;
            }
        }

        public void WriteData(byte[] data)
        {
            if (this.com == null || !this.com.IsOpen)
            {
                // Reopens with the last name passed to Open, for example after Close.
                Open(this.portName);
            }

            this.com.Write(data, 0, data.Length);
            // Polls every 5 ms, so the method returns only once the output buffer is empty.
            while (this.com.BytesToWrite > 0)
            {
                Thread.Sleep(5);
            }
        }
    }
}
