/*
 * Drives a pinpad over a DTBaseComm link using framed binary commands and replies. Commands go out
 * one at a time through _sendCommandAsync, which holds an async lock, writes the frame and waits
 * on a shared TaskCompletionSource. Incoming bytes reach com_OnDataReceived, collect in rxBuf, and
 * are realigned by CleanIncoming and measured by GetPacketLength. A complete frame either
 * completes the waiting command or is routed as an event by ProcessEvent. ConnectAsync opens the
 * port, subscribes to received data and then probes with IsPresentAsync, which reads device info
 * through command 0x01; sendCommandAsync retries device-busy errors for up to 30 seconds.
 */
using Sybedor.Communication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelroNor
{
    public class PinpadException : Exception
    {
        /// <summary>
        /// Converts the raw status byte to PPErrors and takes the exception message from
        /// Sybedor.Language.GetPinPadError for that code.
        /// </summary>
        public PinpadException(int nativeCode)
            : base(Sybedor.Language.GetPinPadError((Sybedor.PPErrors)nativeCode))
        {
            errorCode = (Sybedor.PPErrors)nativeCode;
        }
        public PinpadException(string message,Sybedor.PPErrors code) : base(message)
        {
            errorCode = code;
        }

        public Sybedor.PPErrors errorCode { get; private set; }
    }
    public abstract class PinPad
    {
        #region EVENTS
        public delegate void OnDeviceDebugEventHandler(string text);
        public event OnDeviceDebugEventHandler OnDeviceDebug;

        public delegate void PassThroughDataEventHandler(byte[] data);

        public event PassThroughDataEventHandler onPassThroughData;

        public event PassThroughDataEventHandler onBoricaData;

        public delegate void BoricaDataEventHandler(byte[] data);
        public delegate void BoricaInternetDataEventHandler(byte[] data);

        public event PassThroughDataEventHandler onBoricaInternetData;

        public delegate void EMVDataEventHandler(byte[] data);

        public event PassThroughDataEventHandler onEMVData;
        #endregion

        /// <summary>
        /// Checked by _sendCommandAsync before every write and cleared by Disconnect;
        /// IsPresentAsync sets it before probing so its own probe command is allowed.
        /// </summary>
        public bool connected;

        protected int loaderVersion;
        protected string loaderVersionString;
        protected int firmwareVersion;
        protected string firmwareVersionString;
        protected int appVersion;
        protected string appVersionString;
        protected string firmwareName;
        protected string modelNumber;
        protected byte[] cpuSerial;
        protected string cpuSerialString;

        public DTBaseComm com;
        /// <summary>
        /// Lets only one command be in flight at a time, because a single mResponseWaiter slot
        /// receives every reply.
        /// </summary>
        private NeoSmart.AsyncLock.AsyncLock mCmdLock = new NeoSmart.AsyncLock.AsyncLock();

        /// <summary>
        /// Receive buffer shared by the data callback and clearReceiveAsync under lock (rxBuf);
        /// rxLen counts the valid bytes from index 0.
        /// </summary>
        protected byte[] rxBuf = new byte[8192];
        protected int rxLen = 0;
        /// <summary>
        /// Filled by ProcessEvent with the payloads of event 9.
        /// </summary>
        private List<byte> btReadBuf = new List<byte>();
        /// <summary>
        /// Reply header bytes are '&gt;', event code (0 for a command reply), status, length high
        /// byte and length low byte; the payload starts at offset 5.
        /// </summary>
        private const int HDR_SIZE_PPAD = 5;

        #region Initialization
        protected PinPad(DTBaseComm port)
        {
            com = port;
        }
        /// <summary>
        /// If the port is already open and the device answers, it returns at once without
        /// subscribing again; otherwise it disconnects and reopens the port. It throws
        /// TimeoutException when the device does not answer the probe.
        /// </summary>
        public virtual async Task ConnectAsync()
        {
            this.connected = false;
            this.cpuSerial = null;

            // if already connected, check device presence
            if ((com != null) && (com.IsConnected))
            {
                if (!await IsPresentAsync())
                {
                    this.Disconnect();
                    await Task.Delay(100);
                }
                else
                {
                    return;
                }
            }

            await com.ConnectAsync();
            await Task.Delay(100);
            // This must be subscribed before IsPresentAsync, because a reply reaches
            // mResponseWaiter only through com_OnDataReceived.
            com.OnDataReceived += com_OnDataReceived;

            if (!await IsPresentAsync())
            {
                if (com != null)
                    this.Disconnect();
                throw new TimeoutException("Failed to connect to device");
            }
            this.connected = true;
        }
        /// <summary>
        /// Errors from closing the port are swallowed and CloseAsync is not awaited. Completing a
        /// pending waiter with null wakes a waiting _sendCommandAsync, which then throws "Device
        /// not connected".
        /// </summary>
        public void Disconnect()
        {
            try
            {
                this.connected = false;
                if (com != null)
                {
                    com.OnDataReceived -= com_OnDataReceived;
                    com.CloseAsync();
                }
            }
            catch (Exception)
            {
            }
            if (mResponseWaiter != null)
            {
                mResponseWaiter.SetResult(null);
            }
        }
        /// <summary>
        /// Sends command 0x01 with no subcommand and a 5 s timeout. The reply is parsed only when
        /// its first byte is FIRMWARE_TYPE_APPLICATION: app version, name, CPU serial, serial, key
        /// version and an optional model name. For any other type, cpuSerial stays 16 zero bytes.
        /// </summary>
        private async Task getDeviceInfoAsync(bool force)
        {
            if ((cpuSerial == null) || force)
            {
                modelNumber = "";

                var data = await sendCommandAsync(0x01, -1, null, 0, 5000);
                cpuSerial = new byte[16];
                int offset = 0;

                firmwareType = data[offset++] & 0xFF;

                if (firmwareType == FIRMWARE_TYPE_APPLICATION)
                {
                    appVersion = (data[offset + 3] << 24) | (data[offset + 2] << 16) | (data[offset + 1] << 8) | data[offset];
                    appVersionString = Ver2String(appVersion);
                    offset += 4;

                    firmwareName = GetString(data, offset, 16);
                    offset += 16;

                    System.Array.Copy(data, offset, cpuSerial, 0, 16);
                    offset += 16;

                    serial = ((uint)data[offset + 3] << 24) | ((uint)data[offset + 2] << 16) | ((uint)data[offset + 1] << 8) | data[offset];
                    offset += 4;

                    rsaKeyKeyVersion = ((uint)data[offset + 3] << 24) | ((uint)data[offset + 2] << 16) | ((uint)data[offset + 1] << 8) | data[offset];
                    offset += 4;

                    // The model name is an optional trailing field, read up to 16 bytes.
                    if (data.Length > offset)
                    {
                        int l = Math.Min(16, data.Length - offset);
                        modelNumber = GetString(data, offset, l);
                        offset += l;
                    }
                }

                cpuSerialString = Sybedor.Utils.HexToString(cpuSerial, 0, -1);
            }
        }

        /// <summary>
        /// Reports whether the device answers the info command; any failure calls Disconnect and
        /// returns false. It then clears leftover input so stale bytes do not precede the next
        /// reply.
        /// </summary>
        protected async Task<bool> IsPresentAsync()
        {
            try
            {
                connected = true;
                await getDeviceInfoAsync(true);
                await clearReceiveAsync();
                return true;
            }
            catch (Exception)
            {
                Disconnect();
            }
            return false;
        }
        /// <summary>
        /// Empties the port buffer and rxBuf, then reads single bytes with a 50 ms timeout. The
        /// loop ends only when ReadByteAsync throws, and the empty catch absorbs that.
        /// </summary>
        async Task clearReceiveAsync()
        {
            com.ClearReceive();
            lock (rxBuf)
            {
                rxLen = 0;
            }
            try
            {
                while (true)
                {
                    await com.ReadByteAsync(50);
                }
            }
            catch
            {
            }
        }
        #endregion
        #region COMMUNICATION
        /// <summary>
        /// Returns the payload length once a whole frame is buffered, or -1 when the header is
        /// short, byte 0 is not '&gt;', or the frame is incomplete. Example: length bytes 00 10
        /// give 16, and the frame needs 1+5+16 = 22 bytes, including one trailing checksum byte.
        /// </summary>
        private int GetPacketLength()
        {
            if (rxLen < HDR_SIZE_PPAD)
            {
                return -1;
            }
            if (rxBuf[0] != '>')
            {
                return -1;
            }
            int pp_len = (rxBuf[3] << 8) | rxBuf[4];
            int packLen = 1 + HDR_SIZE_PPAD + pp_len;
            // For an oversized length it zeroes byte 0 so that CleanIncoming drops this start, and
            // returns the length so the caller can skip the frame.
            if (pp_len > 2048)
            {
                rxBuf[0] = 0;
                return pp_len;
            }
            if (rxLen < packLen)
            {
                return -1;
            }

            return pp_len;
        }
        /// <summary>
        /// Sends data.Length bytes of payload, or none when data is null.
        /// </summary>
        protected async Task<byte[]> sendCommandAsync(int command, int subCommand, byte[] data)
        {
            int length = (data != null ? data.Length : 0);
            return await sendCommandAsync(command, subCommand, data, length);
        }
        protected async Task<byte[]> sendCommandAsync(int command, int subCommand, byte[] data, int length)
        {
            // Uses a default reply timeout of 5000 ms.
            return await sendCommandAsync(command, subCommand, data, length, 5000);
        }
        /// <summary>
        /// Retries only DT_PPAD_EDEVICE_BUSY, every 100 ms, until 30 s have passed since the first
        /// try; other errors and timeouts propagate at once. Each retry takes the command lock
        /// again.
        /// </summary>
        protected async Task<byte[]> sendCommandAsync(int command, int subCommand, byte[] data, int length, int timeout)
        {
            var t1 = Environment.TickCount + 30000;
            while (true)
            {
                try
                {
                    return await _sendCommandAsync(command, subCommand, data, length, timeout);

                }
                catch (PinpadException pe)
                {
                    if (Environment.TickCount > t1)
                        throw;
                    if (pe.errorCode != Sybedor.PPErrors.DT_PPAD_EDEVICE_BUSY)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// Races the reply against a delay and cancels the delay when the reply wins. Otherwise it
        /// throws TimeoutException and leaves the waiter for the finally block to clear.
        /// </summary>
        async Task<CommandResponse> CommWaitAsync(int TimeoutMS)
        {
            var cts = new CancellationTokenSource();
            if (await Task.WhenAny(mResponseWaiter.Task, Task.Delay(TimeoutMS, cts.Token)) == mResponseWaiter.Task)
            {
                cts.Cancel();
                return await mResponseWaiter.Task;
            }
            throw new TimeoutException("Error waiting for data");
        }

        TaskCompletionSource<CommandResponse> mResponseWaiter = null;
        /// <summary>
        /// Frame layout: '&gt;', command, 0, big-endian length (payload plus subcommand byte),
        /// optional subcommand, payload, XOR of all prior bytes. Example: command 0x01, no
        /// subcommand, no data gives 3E 01 00 00 00 3F, because 3E^01 = 3F.
        /// </summary>
        private async Task<byte[]> _sendCommandAsync(int command, int subCommand, byte[] data, int length, int timeout)
        {
            using (await mCmdLock.LockAsync())
            {
                mResponseWaiter = null;
                try
                {
                    // Commands are refused while activeSensors is nonzero or before a connection
                    // is established.
                    if (activeSensors != 0)
                        throw new MissingMemberException("Sensors activated");

                    if (!connected)
                        throw new MissingMemberException("Device not connected");

                    // Six bytes cover the header and a possible subcommand, and one more holds the
                    // checksum.
                    byte[] pack = new byte[6 + length + 1];
                    int offset = 0;

                    // The subcommand byte counts toward the declared length.
                    int length2 = length + ((subCommand != -1) ? 1 : 0);

                    pack[offset++] = (byte)'>';
                    pack[offset++] = (byte)command;
                    pack[offset++] = 0;
                    pack[offset++] = (byte)(length2 >> 8);
                    pack[offset++] = (byte)(length2 >> 0);

                    if (subCommand != -1)
                    {
                        pack[offset++] = (byte)(subCommand);
                    }

                    if (length > 0)
                    {
                        System.Array.Copy(data, 0, pack, offset, length);
                        offset += length;
                    }

                    byte checksum = 0;

                    for (int i = 0; i < offset; i++)
                    {
                        checksum = (byte)(checksum ^ pack[i]);
                    }

                    pack[offset++] = checksum;
                    

                    // The waiter is created before the write, so a fast reply arriving on the
                    // receive thread is not lost; the caller's code resumes off that thread.
                    mResponseWaiter = new TaskCompletionSource<CommandResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

                    await com.WriteAsync(pack, 0, offset);

                    var r = await CommWaitAsync(timeout);

                    // A Disconnect during the wait leaves no response.
                    if (r == null)
                        throw new MissingMemberException("Device not connected");

                    // A nonzero status byte becomes a PinpadException, which sendCommandAsync
                    // inspects for the busy code.
                    if (r.ErrorCode != 0)
                    {
                        throw new PinpadException(r.ErrorCode);
                    }
                    return r.Data;
                }
                finally
                {
                    // With the slot cleared, a reply that arrives after a timeout finds no waiter
                    // and is dropped.
                    mResponseWaiter = null;
                }
            }
        }
        /// <summary>
        /// Drops the bytes before the first '&gt;'. If fewer than 4 bytes follow that '&gt;', or
        /// the next byte is not '&gt;', or the byte after is not FIRMWARE_TYPE_APPLICATION, the
        /// scan stops and the frame starts at that '&gt;'. For '&gt;', '&gt;', 0x12 one more byte
        /// is dropped, so the buffer begins at the second '&gt;'. Example: 00 7F 3E 00 … loses two
        /// bytes.
        /// </summary>
        private void CleanIncoming()
        {
            int newOffset = 0;

            int i = 0;
            while (i < rxLen)
            {
                if (rxBuf[i] == '>')
                {
                    if (((rxLen - i) < 4) || (rxBuf[i + 1] != '>') || (rxBuf[i + 2] != FIRMWARE_TYPE_APPLICATION))
                    {
                        // Waiting for more data
                        break;
                    }
                    else
                    {
                        // Detected start
                        newOffset++;
                        break;
                    }
                }
                i++;
                newOffset++;
            }
            if (newOffset > 0)
            {
                // Array.Copy handles the overlapping shift toward the front.
                Array.Copy(rxBuf, newOffset, rxBuf, 0, rxLen - newOffset);
                rxLen -= newOffset;
            }
        }
        /// <summary>
        /// Runs from the port's data event and appends the new bytes under the rxBuf lock, in
        /// chunks that fit the free space. After each chunk it extracts every complete frame.
        /// Exceptions are swallowed, so a bad frame never reaches the port's caller.
        /// </summary>
        private void com_OnDataReceived()
        {
            try
            {
                var d = com.ReadAvailable();

                if (d == null)
                    return;

                lock (rxBuf)
                {
                    int pos = 0;
                    while (pos < d.Length)
                    {
                        int n = Math.Min(d.Length - pos, rxBuf.Length - rxLen);
                        // When the buffer is full with no complete frame, everything is discarded
                        // and the same remaining input is copied again.
                        if (n <= 0)
                        {
                            // buffer full without a complete packet, drop it
                            rxLen = 0;
                            continue;
                        }
                        Array.Copy(d, pos, rxBuf, rxLen, n);
                        rxLen += n;
                        pos += n;

                        while (true)
                        {
                            CleanIncoming();
                            int pl = GetPacketLength();
                            if (pl < 0)
                                break;
                            // Byte 0 was zeroed, so the next pass through CleanIncoming discards
                            // this frame start.
                            if (pl > 2048)
                                continue;

                            int packLen = (1 + HDR_SIZE_PPAD + pl);

                            byte[] packData = new byte[pl];
                            Array.Copy(rxBuf, HDR_SIZE_PPAD, packData, 0, pl);

                            // A nonzero second byte is an unsolicited event code; zero marks a
                            // command reply, and its third byte is the status.
                            if (rxBuf[1] != 0)
                            {
                                ProcessEvent(rxBuf[1], packData);
                            }
                            else
                            {
                                var cr = new CommandResponse();
                                cr.ErrorCode = (rxBuf[2] & 0xFF);
                                cr.Data = packData;
                                // When no command is waiting, mResponseWaiter is null and the
                                // reply is discarded.
                                mResponseWaiter?.SetResult(cr);
                            }
                            // Removes the header, the payload and the trailing checksum byte.
                            ConsumeData(packLen);
                        }
                    }
                }
            }
            catch
            {

            }
        }

        class CommandResponse
        {
            public int ErrorCode;
            public byte[] Data;
        }

        private const int EVENT_BTDATA = 9;
        private const int EVENT_BORICA_DATA = 14;
        private const int EVENT_EMV_DATA = 11;
        private const int EVENT_BORICA_INTERNET_DATA = 15;
        /// <summary>
        /// Borica, Borica-internet and EMV handlers are queued on the thread pool, so they run
        /// outside the rxBuf lock. Pass-through (code 160, 32+128) runs synchronously on the
        /// receive path while the lock is held. Unknown codes are ignored.
        /// </summary>
        private void ProcessEvent(int code, byte[] packet)
        {
            if (code == EVENT_BORICA_DATA)
            {
                if (onBoricaData != null)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(((a) =>
                    {
                        onBoricaData(packet);
                    }));
                }
            }
            if (code == EVENT_BORICA_INTERNET_DATA)
            {
                if (onBoricaInternetData != null)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(((a) =>
                    {
                        onBoricaInternetData(packet);
                    }));
                }
            }
            if (code == EVENT_BTDATA)
            { // Read bluetooth data
                btReadBuf.AddRange(packet);
            }
            if (code == 32 + 128)
            {
                if (onPassThroughData != null)
                {
                    onPassThroughData(packet);
                }
            }
            if (code == EVENT_EMV_DATA)
            {
                if (onEMVData != null)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(((a) =>
                    {
                        onEMVData(packet);
                    }));
                }
            }
        }
        /// <summary>
        /// Clamps the count to rxLen and shifts the remaining bytes to index 0.
        /// </summary>
        private void ConsumeData(int length)
        {
            if (length > rxLen)
                length = rxLen;
            Array.Copy(rxBuf, length, rxBuf, 0, rxLen - length);
            rxLen -= length;
        }


        public static string Ver2String(int ver)
        {
            return Ver2String((uint)ver);
        }
        public static string Ver2String(UInt32 ver)
        {
            return ((ver >> 24) & 0xFF).ToString("D2") + "." + ((ver >> 16) & 0xFF).ToString("D2") + "." + ((ver >> 8) & 0xFF).ToString("D2") + "." + ((ver >> 0) & 0xFF).ToString("D2");
        }
        #endregion

        #region INFO
        public int firmwareType = 0;
        public const int FIRMWARE_TYPE_FIRMWARE = 0x11;
        public const int FIRMWARE_TYPE_APPLICATION = 0x12;
        
        public const int FIRMWARE_TYPE_LOADER = 0x13;
        public const int FIRMWARE_TYPE_HSM = 0x30;
        public const int FIRMWARE_TYPE_TEST_LOADER = 0x31;

        public uint rsaKeyKeyVersion;
        public UInt32 serial=0;
        /// <summary>
        /// Any nonzero value makes _sendCommandAsync reject every command.
        /// </summary>
        public int activeSensors = 0;

        #endregion

        #region Utility functions
        protected static string GetString(byte[] buf)
        {
            return GetString(buf, 0, buf.Length);
        }
        /// <summary>
        /// Stops at the first zero byte within length, decodes as ASCII and trims whitespace; for
        /// example "AB\0C" with length 4 gives "AB".
        /// </summary>
        public static string GetString(byte[] buf, int offset, int length)
        {
            int z = length;
            for (int i = 0; i < length; i++)
            {
                if (buf[offset + i] == 0)
                {
                    z = i;
                    break;
                }
            }
            return Encoding.ASCII.GetString(buf, offset, z).Trim();
        }
        #endregion
    }
}
