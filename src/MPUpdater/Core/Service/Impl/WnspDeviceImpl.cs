// Wire protocol spoken with the terminal over the serial link. The host sends one request and
// waits for its answer before sending the next.
//
//   Frame:   STX (0x02) | command | length (16 bit, big-endian) | payload (length bytes) | check
//            check is the XOR of the command, both length bytes and every payload byte.
//   Answer:  a frame whose command is the request's command | 0x80 and whose payload starts with
//            a status byte (0x00 OK, 0x01 refused, 0x02 no such file, 0x03 bad request), followed
//            by the answer's data.
//
//   0x01 service mode      request: -                   answer data: -
//   0x02 serial number     request: -                   answer data: ASCII serial number
//   0x03 system info       request: -                   answer data: UTF-8 XML, root element with
//                                                       Application/Version among its children
//   0x04 OS version        request: -                   answer data: ASCII OS version
//   0x05 OS key            request: -                   answer data: 1 byte, 1 = old OS key valid
//   0x10 write begin       request: ASCII file name     answer data: -
//   0x11 write data        request: next chunk          answer data: -
//   0x12 write end         request: total length (32 bit, big-endian); the terminal stores the
//                          file only if it received exactly that many bytes
//   0x20 read              request: offset (32 bit) | ASCII file name
//                          answer data: file size (32 bit) | up to ChunkSize bytes from offset
//
// Until service mode is granted the terminal refuses every request except 0x01.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using log4net;
using MPUpdater.Core.Service.API;

namespace MPUpdater.Core.Service.Impl
{
    /// <summary>
    /// Talks to the terminal through the shared IDevicePort and receives its answers as the
    /// port's one IDataSink.
    /// </summary>
    public class WnspDeviceImpl : IWnspDevice, IDataSink
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal const byte Stx = 0x02;
        internal const byte AnswerFlag = 0x80;

        internal const byte CmdServiceMode = 0x01;
        internal const byte CmdSerialNumber = 0x02;
        internal const byte CmdSysInfo = 0x03;
        internal const byte CmdOsVersion = 0x04;
        internal const byte CmdOsKey = 0x05;
        internal const byte CmdWriteBegin = 0x10;
        internal const byte CmdWriteData = 0x11;
        internal const byte CmdWriteEnd = 0x12;
        internal const byte CmdRead = 0x20;

        internal const byte StatusOk = 0x00;
        internal const byte StatusRefused = 0x01;
        internal const byte StatusNoFile = 0x02;
        internal const byte StatusBadRequest = 0x03;

        /// <summary>
        /// Largest number of file bytes carried by one write-data request or one read answer.
        /// </summary>
        internal const int ChunkSize = 1024;

        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(3.0);
        private static readonly TimeSpan ServiceModeRetryPause = TimeSpan.FromMilliseconds(200.0);
        private static readonly byte[] NoData = new byte[0];

        private IDevicePort port;
        private bool isOpen;

        // Guards the fields below, shared with the port's thread in ReadData.
        private readonly object sync = new object();
        private readonly List<byte> received = new List<byte>();
        private byte expectedAnswer;
        private byte[] answer;

        public WnspDeviceImpl(IDevicePort port)
        {
            this.port = port;
        }

        public void Open(string portName)
        {
            this.port.Open(portName);
            this.port.RegisterSink(this);
            this.isOpen = true;
        }

        public void Close()
        {
            if (!this.isOpen)
            {
                return;
            }
            this.port.UnregisterSink(this);
            this.port.Close();
            this.isOpen = false;
        }

        /// <summary>
        /// Asks for service mode again and again until the terminal grants it, which gives true,
        /// or until timeout has passed, which gives false. A terminal that is restarting does not
        /// answer at all, so each attempt waits at most the time that is left.
        /// </summary>
        public bool EnableServiceMode(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            TimeSpan left;
            while ((left = deadline - DateTime.UtcNow) > TimeSpan.Zero)
            {
                if (Request(CmdServiceMode, NoData, left < AnswerTimeout ? left : AnswerTimeout) != null)
                {
                    return true;
                }
                Thread.Sleep(ServiceModeRetryPause);
            }
            log.Warn("Service mode not granted within " + timeout);
            return false;
        }

        /// <summary>
        /// Empty when the terminal does not give it; the caller asks again.
        /// </summary>
        public string GetDeviceSerialNumber()
        {
            byte[] data = Request(CmdSerialNumber, NoData, AnswerTimeout);
            return data == null ? string.Empty : Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Null when the terminal does not give it. Malformed XML throws.
        /// </summary>
        public XElement GetDeviceSysInfo()
        {
            byte[] data = Request(CmdSysInfo, NoData, AnswerTimeout);
            return data == null ? null : XElement.Parse(Encoding.UTF8.GetString(data));
        }

        /// <summary>
        /// Null when the terminal does not give it.
        /// </summary>
        public string GetDeviceOsVersion()
        {
            byte[] data = Request(CmdOsVersion, NoData, AnswerTimeout);
            return data == null ? null : Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Throws IOException when the terminal does not tell, as neither answer would be safe.
        /// </summary>
        public bool IsOldOsKeyValid()
        {
            byte[] data = Request(CmdOsKey, NoData, AnswerTimeout);
            if (data == null || data.Length != 1)
            {
                throw new IOException("The terminal did not report its OS key");
            }
            return data[0] == 1;
        }

        /// <summary>
        /// Reads the file chunk by chunk and decodes it with Encoding.Default, the encoding
        /// UpdatePageVM writes param.dat with. Throws IOException when the terminal refuses, has
        /// no such file or does not answer.
        /// </summary>
        public string ReadFile(string name, IProgressReport progress)
        {
            byte[] nameBytes = Encoding.ASCII.GetBytes(name);
            MemoryStream content = new MemoryStream();
            int index = 0;
            byte[] data;
            long size;
            do
            {
                data = Request(CmdRead, UInt32Bytes((uint)content.Length).Concat(nameBytes).ToArray(), AnswerTimeout);
                if (data == null || data.Length < 4)
                {
                    throw new IOException("Unable to read " + name + " from the terminal");
                }
                size = GetUInt32(data, 0);
                if (index == 0 && progress != null)
                {
                    progress.SetTotalCount((int)Math.Max(1, (size + ChunkSize - 1) / ChunkSize));
                }
                content.Write(data, 4, data.Length - 4);
                if (progress != null)
                {
                    progress.Progress(++index);
                }
            }
            while (data.Length > 4 && content.Length < size);

            return Encoding.Default.GetString(content.ToArray());
        }

        /// <summary>
        /// Sends the whole stream from its start, so a caller can retry with the same stream.
        /// False when the terminal refuses any step or does not answer.
        /// </summary>
        public bool WriteFile(Stream source, string name, IProgressReport progress)
        {
            source.Position = 0;
            long length = source.Length;
            int total = (int)((length + ChunkSize - 1) / ChunkSize);
            if (progress != null)
            {
                progress.SetTotalCount(total);
            }

            if (Request(CmdWriteBegin, Encoding.ASCII.GetBytes(name), AnswerTimeout) == null)
            {
                return false;
            }

            // ReadBytes returns a short chunk only at the end of the stream.
            using (BinaryReader reader = new BinaryReader(source, Encoding.ASCII, true))
            {
                for (int i = 1; i <= total; ++i)
                {
                    if (Request(CmdWriteData, reader.ReadBytes(ChunkSize), AnswerTimeout) == null)
                    {
                        return false;
                    }
                    if (progress != null)
                    {
                        progress.Progress(i);
                    }
                }
            }
            return Request(CmdWriteEnd, UInt32Bytes((uint)length), AnswerTimeout) != null;
        }

        /// <summary>
        /// param.dat holds one KEY=VALUE per line; lines starting with ';' are comments. The key
        /// is trimmed, the value is kept as written, and a repeated key keeps its last value.
        /// </summary>
        public Dictionary<string, string> GetParamsDict(string text)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string line in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = line.IndexOf('=');
                if (line.StartsWith(";") || separator <= 0)
                {
                    continue;
                }
                result[line.Substring(0, separator).Trim()] = line.Substring(separator + 1);
            }
            return result;
        }

        /// <summary>
        /// Writes a "; param.dat yyyy-MM-dd" comment line followed by one KEY=VALUE line per
        /// pair, each ending with CRLF.
        /// </summary>
        public string FormatParam(Dictionary<string, string> parameters, DateTime date)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("; param.dat ").Append(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("\r\n");
            foreach (KeyValuePair<string, string> pair in parameters)
            {
                sb.Append(pair.Key).Append('=').Append(pair.Value).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Called on the port's thread with whatever has arrived, possibly nothing. Bytes are
        /// gathered until a whole frame is there; only the answer the current request waits for
        /// is kept.
        /// </summary>
        public void ReadData(byte[] data)
        {
            lock (this.sync)
            {
                this.received.AddRange(data);
                byte command;
                byte[] payload;
                while (TryDecodeFrame(this.received, out command, out payload))
                {
                    if (command == this.expectedAnswer && this.answer == null)
                    {
                        this.answer = payload;
                        Monitor.PulseAll(this.sync);
                    }
                    else
                    {
                        log.DebugFormat("Ignored frame 0x{0:X2}", command);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one request and waits up to timeout for its answer. Returns the answer's data
        /// after the status byte when the status is OK, otherwise null.
        /// </summary>
        private byte[] Request(byte command, byte[] payload, TimeSpan timeout)
        {
            lock (this.sync)
            {
                this.received.Clear();
                this.answer = null;
                this.expectedAnswer = (byte)(command | AnswerFlag);
            }

            this.port.WriteData(EncodeFrame(command, payload));

            DateTime deadline = DateTime.UtcNow + timeout;
            byte[] result;
            lock (this.sync)
            {
                TimeSpan left;
                while (this.answer == null && (left = deadline - DateTime.UtcNow) > TimeSpan.Zero)
                {
                    Monitor.Wait(this.sync, left);
                }
                result = this.answer;
                this.answer = null;
                this.expectedAnswer = 0;
            }

            if (result == null)
            {
                log.WarnFormat("No answer to command 0x{0:X2} within {1}", command, timeout);
                return null;
            }
            if (result.Length == 0 || result[0] != StatusOk)
            {
                log.WarnFormat("Command 0x{0:X2} failed with status {1}", command, result.Length == 0 ? -1 : result[0]);
                return null;
            }
            return result.Skip(1).ToArray();
        }

        internal static byte[] EncodeFrame(byte command, byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 5];
            frame[0] = Stx;
            frame[1] = command;
            frame[2] = (byte)(payload.Length >> 8);
            frame[3] = (byte)payload.Length;
            Array.Copy(payload, 0, frame, 4, payload.Length);
            frame[frame.Length - 1] = Check(frame, payload.Length);
            return frame;
        }

        /// <summary>
        /// Takes the first whole frame off the front of buffer. Bytes before an STX, and an STX
        /// whose frame fails the check, are dropped. False, with buffer keeping the partial frame,
        /// when no whole frame is there yet.
        /// </summary>
        internal static bool TryDecodeFrame(List<byte> buffer, out byte command, out byte[] payload)
        {
            command = 0;
            payload = null;
            while (true)
            {
                int start = buffer.IndexOf(Stx);
                buffer.RemoveRange(0, start < 0 ? buffer.Count : start);
                if (buffer.Count < 5)
                {
                    return false;
                }
                int length = (buffer[2] << 8) | buffer[3];
                if (buffer.Count < length + 5)
                {
                    return false;
                }
                byte[] frame = buffer.GetRange(0, length + 5).ToArray();
                if (Check(frame, length) != frame[length + 4])
                {
                    log.Warn("Frame with a bad check dropped");
                    buffer.RemoveAt(0);
                    continue;
                }
                buffer.RemoveRange(0, length + 5);
                command = frame[1];
                payload = frame.Skip(4).Take(length).ToArray();
                return true;
            }
        }

        internal static byte[] UInt32Bytes(uint value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        internal static uint GetUInt32(byte[] source, int offset)
        {
            return ((uint)source[offset] << 24) | ((uint)source[offset + 1] << 16) | ((uint)source[offset + 2] << 8) | source[offset + 3];
        }

        /// <summary>
        /// XOR of the command, the length bytes and the payload of a frame.
        /// </summary>
        private static byte Check(byte[] frame, int payloadLength)
        {
            return frame.Skip(1).Take(payloadLength + 3).Aggregate((byte)0, (check, b) => (byte)(check ^ b));
        }
    }
}
