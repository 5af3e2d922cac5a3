// Stand-in for the payment terminal at the far end of the USB serial cable. The real terminal
// can't be had here, and Mono's SerialPort can't open a pseudo-terminal, so this IDevicePort is
// the terminal itself: it decodes WnspDeviceImpl's request frames, answers them from its own
// state (identity, power, service mode, files) and, like the serial port, delivers each answer on
// another thread and in more than one piece.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using MPUpdater.Core.Service.API;
using MPUpdater.Core.Service.Impl;

namespace MPUpdater.Tests
{
    internal class TerminalStandIn : IDevicePort
    {
        private readonly string serialNumber;
        private readonly string appVersion;
        private readonly string osVersion;
        private readonly bool oldOsKey;

        private readonly List<byte> received = new List<byte>();
        private IDataSink sink;
        private bool serviceMode;
        private string writeName;
        private MemoryStream writeContent;

        /// <summary>
        /// Starts switched on, out of service mode, with a param.dat of two settings.
        /// </summary>
        public TerminalStandIn(string serialNumber, string appVersion, string osVersion, bool oldOsKey)
        {
            this.serialNumber = serialNumber;
            this.appVersion = appVersion;
            this.osVersion = osVersion;
            this.oldOsKey = oldOsKey;
            this.Files = new Dictionary<string, byte[]>();
            this.Files["param.dat"] = Encoding.Default.GetBytes("; param.dat\r\nLANGUAGE=EN\r\nTERMINAL_ID=T0001\r\n");
            this.SwitchedOn = true;
        }

        /// <summary>
        /// A terminal that is switched off, or restarting, never answers.
        /// </summary>
        public bool SwitchedOn { get; set; }

        public Dictionary<string, byte[]> Files { get; private set; }

        public bool DataAvailable
        {
            get { throw new NotSupportedException(); }
        }

        public void Open(string portName)
        {
        }

        public void Close()
        {
        }

        public byte[] ReadAvailableData()
        {
            throw new NotSupportedException();
        }

        public void RegisterSink(IDataSink sink)
        {
            this.sink = sink;
        }

        public void UnregisterSink(IDataSink sink)
        {
            this.sink = null;
        }

        public void WriteData(byte[] data)
        {
            this.received.AddRange(data);
            byte command;
            byte[] payload;
            while (WnspDeviceImpl.TryDecodeFrame(this.received, out command, out payload))
            {
                if (!this.SwitchedOn)
                {
                    continue;
                }
                byte[] answer = Answer(command, payload);
                byte[] frame = WnspDeviceImpl.EncodeFrame((byte)(command | WnspDeviceImpl.AnswerFlag), answer);
                ThreadPool.QueueUserWorkItem(_ => Deliver(frame));
            }
        }

        /// <summary>
        /// Hands the frame over in three pieces, an empty one among them, as a serial port may.
        /// </summary>
        private void Deliver(byte[] frame)
        {
            int cut = frame.Length / 2;
            byte[][] pieces = { new byte[cut], new byte[0], new byte[frame.Length - cut] };
            Array.Copy(frame, pieces[0], cut);
            Array.Copy(frame, cut, pieces[2], 0, frame.Length - cut);
            foreach (byte[] piece in pieces)
            {
                IDataSink target = this.sink;
                if (target != null)
                {
                    target.ReadData(piece);
                }
            }
        }

        /// <summary>
        /// The answer's payload: status byte, then data.
        /// </summary>
        private byte[] Answer(byte command, byte[] payload)
        {
            if (command == WnspDeviceImpl.CmdServiceMode)
            {
                this.serviceMode = true;
                return Ok(new byte[0]);
            }
            if (!this.serviceMode)
            {
                return new byte[] { WnspDeviceImpl.StatusRefused };
            }
            switch (command)
            {
                case WnspDeviceImpl.CmdSerialNumber:
                    return Ok(Encoding.ASCII.GetBytes(this.serialNumber));
                case WnspDeviceImpl.CmdSysInfo:
                    XElement sysInfo = new XElement("SysInfo", new XElement("Application", new XElement("Version", this.appVersion)));
                    return Ok(Encoding.UTF8.GetBytes(sysInfo.ToString()));
                case WnspDeviceImpl.CmdOsVersion:
                    return Ok(Encoding.ASCII.GetBytes(this.osVersion));
                case WnspDeviceImpl.CmdOsKey:
                    return Ok(new byte[] { (byte)(this.oldOsKey ? 1 : 0) });
                case WnspDeviceImpl.CmdWriteBegin:
                    this.writeName = Encoding.ASCII.GetString(payload);
                    this.writeContent = new MemoryStream();
                    return Ok(new byte[0]);
                case WnspDeviceImpl.CmdWriteData:
                    this.writeContent.Write(payload, 0, payload.Length);
                    return Ok(new byte[0]);
                case WnspDeviceImpl.CmdWriteEnd:
                    if (WnspDeviceImpl.GetUInt32(payload, 0) != this.writeContent.Length)
                    {
                        return new byte[] { WnspDeviceImpl.StatusBadRequest };
                    }
                    this.Files[this.writeName] = this.writeContent.ToArray();
                    return Ok(new byte[0]);
                case WnspDeviceImpl.CmdRead:
                    byte[] file;
                    if (!this.Files.TryGetValue(Encoding.ASCII.GetString(payload, 4, payload.Length - 4), out file))
                    {
                        return new byte[] { WnspDeviceImpl.StatusNoFile };
                    }
                    int offset = (int)WnspDeviceImpl.GetUInt32(payload, 0);
                    byte[] chunk = file.Skip(offset).Take(WnspDeviceImpl.ChunkSize).ToArray();
                    return Ok(WnspDeviceImpl.UInt32Bytes((uint)file.Length).Concat(chunk).ToArray());
                default:
                    return new byte[] { WnspDeviceImpl.StatusBadRequest };
            }
        }

        private static byte[] Ok(byte[] data)
        {
            return new[] { WnspDeviceImpl.StatusOk }.Concat(data).ToArray();
        }
    }
}
