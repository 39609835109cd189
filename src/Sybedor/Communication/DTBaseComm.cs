/*
 * Base for a byte-stream port. Subclasses connect, close, send through WriteDataAsync and push
 * incoming bytes into NewDataReceived. Received bytes collect in an 8192-byte buffer that also
 * serves as the lock. ReadAsync, ReadByteAsync and ReadAvailable take bytes off its front, and
 * ClearReceive discards them. OnDataReceived fires after each append, and OnDeviceDisconected
 * fires when a subclass calls DeviceDisconnected. Static helpers format bytes as hex text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text;

namespace Sybedor.Communication
{
    public abstract class DTBaseComm
    {
        public enum CommPortType
        {
            BluetoothClassic = 0,
            BluetoothLowEnergy = 1,
            SerialPort = 2,
        }

        /// <summary>
        /// Added to Environment.TickCount, so it is in milliseconds.
        /// </summary>
        private const int DEFTIMEOUT = 5000;

        public string Title { get; set; } = null;
        public string Description { get; set; } = null;
        public CommPortType PortType { get; set; } = CommPortType.BluetoothClassic;
        public bool Paired = false;
        public bool IsConnected = false;

        /// <summary>
        /// Valid bytes are always at indexes 0 to receivedDataLen - 1. The array is the lock object
        /// for every access, so it must not be replaced.
        /// </summary>
        protected byte[] receivedDataBuf = new byte[8192];
        protected int receivedDataLen = 0;

        public delegate void OnDataReceivedEventHandler();
        public event OnDataReceivedEventHandler OnDataReceived;

        public delegate void OnDeviceDisconnectedEventHandler();
        public event OnDeviceDisconnectedEventHandler OnDeviceDisconected;

        public abstract Task ConnectAsync();
        public abstract Task CloseAsync();

        public async Task<byte> ReadByteAsync(int timeout = DEFTIMEOUT)
        {
            byte[] r = await ReadAsync(1, timeout);
            // Waits for one byte and throws TimeoutException if none arrives within the timeout.
            return r[0];
        }

        public byte[] ReadAvailable()
        {
            // Returns everything buffered, possibly an empty array, without waiting, and then
            // empties the buffer.
            lock (receivedDataBuf)
            {
                byte[] result = new byte[receivedDataLen];
                Buffer.BlockCopy(receivedDataBuf, 0, result, 0, receivedDataLen);
                receivedDataLen = 0;
                return result;
            }
        }

        public async Task<byte[]> ReadAsync(int maxLength, int timeout = DEFTIMEOUT)
        {
            if (maxLength == 0)
                return new byte[0];

            // Polls every millisecond on a pool thread until at least maxLength bytes are
            // buffered, then takes exactly that many from the front and throws TimeoutException
            // after timeout milliseconds. A maxLength above 8192 can never be met, so such a read
            // always times out.
            return await Task.Run(async () => 
            {
                int endTime = Environment.TickCount + timeout;
                while (true)
                {
                    if (Environment.TickCount > endTime)
                        throw new TimeoutException();
                    lock (receivedDataBuf)
                    {
                        if (receivedDataLen >= maxLength || (maxLength == 0 && receivedDataLen > 0))
                        {
                            if(maxLength == 0)
                            {
                                maxLength = receivedDataLen;
                            }
                            byte[] result = new byte[maxLength];

                            Buffer.BlockCopy(receivedDataBuf, 0, result, 0, maxLength);

                            // The leftover bytes are shifted to the front. For example, with 10
                            // buffered and maxLength 4, bytes 4-9 move to 0-5 and receivedDataLen
                            // becomes 6.
                            int rem = receivedDataLen - maxLength;
                            if (rem > 0)
                            {
                                Buffer.BlockCopy(receivedDataBuf, maxLength, receivedDataBuf, 0, rem);
                            }
                            receivedDataLen = rem;
                            return result;
                        }
                    }
                    await Task.Delay(1);
                }
            });
        }

        internal void DeviceDisconnected()
        {
            if (OnDeviceDisconected != null)
                OnDeviceDisconected();
        }

        public async Task WriteAsync(byte[] data, int offset = 0, int len = -1)
        {
            // A len of -1 means the rest of data from offset, so 10 bytes with offset 3 sends 7.
            if (len == -1 && data != null)
                len = data.Length - offset;
            await WriteDataAsync(data, offset, len);
        }

        public void ClearReceive()
        {
            lock (receivedDataBuf)
            {
                receivedDataLen = 0;
            }
        }

        protected void NewDataReceived(byte[] data, int length)
        {
            lock (receivedDataBuf)
            {
                int space = receivedDataBuf.Length - receivedDataLen;
                // Bytes that do not fit are dropped. With 8190 bytes buffered, only 2 of a 20-byte
                // packet are kept.
                int toCopy = Math.Min(Math.Min(length, data.Length), space);
                if (toCopy > 0)
                {
                    Buffer.BlockCopy(data, 0, receivedDataBuf, receivedDataLen, toCopy);
                    receivedDataLen += toCopy;
                }
            }
            // Raised outside the lock so handlers can read at once. It fires even when nothing was
            // stored.
            if (OnDataReceived != null)
                OnDataReceived();
        }

        protected abstract Task WriteDataAsync(byte[] data, int offset, int len);

        protected static string HexToString(byte[] data)
        {
            if (data == null)
                return "";
            return HexToString(data, 0, data.Length);
        }
        protected static string HexToString(byte[] data, int offset, int length)
        {
            return HexToString(data, offset, length, null, null);
        }
        protected static string HexToString(byte[] data, int offset, int length, string byteDelimiter, string bytePrefix)
        {
            return HexToString(data, offset, length, byteDelimiter, bytePrefix, 0);
        }

        /// <summary>
        /// Writes each byte as an optional prefix and two uppercase hex digits, with the delimiter
        /// only between bytes. After every splitBytes bytes a newline is added. For example, {0x0A,
        /// 0xFF} with delimiter " " and prefix "0x" gives "0x0A 0xFF".
        /// </summary>
        protected static string HexToString(byte[] data, int offset, int length, string byteDelimiter, string bytePrefix, int splitBytes)
        {
            char[] hexDigits = { '0', '1', '2', '3', '4', '5', '6', '7',
                '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
            int resultLength = 2;
            if (!string.IsNullOrEmpty(byteDelimiter))
                resultLength += byteDelimiter.Length;
            if (!string.IsNullOrEmpty(bytePrefix))
                resultLength += bytePrefix.Length;
            StringBuilder builder = new StringBuilder(resultLength * length);

            for (int i = 0, j = 0; i < length; ++i, ++j)
            {
                if (splitBytes != 0 && j == splitBytes)
                {
                    builder.Append(System.Environment.NewLine);
                    j = 0;
                }
                if (!string.IsNullOrEmpty(bytePrefix))
                    builder.Append(bytePrefix);
                builder.Append(hexDigits[(data[offset + i] >> 4) & 0x0f]);
                builder.Append(hexDigits[data[offset + i] & 0x0f]);

                if ((i < length - 1) && !string.IsNullOrEmpty(byteDelimiter))
                    builder.Append(byteDelimiter);
            }
            return builder.ToString();
        }

    }
}
