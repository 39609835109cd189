// Stand-in for the PIN pad terminal (a device). A simulated terminal that speaks the frames that
// src/WelroNor/Pinpad.cs writes and reads, and the commands that PinPad.cs and SybedorPay.cs build
// and parse. What it answers is computed from what it was sent and from its settings below.
using System.Net;
using System.Text;

namespace Stubs
{
    public class PinPadDevice
    {
        // Reply status codes, in the library's PPErrors numbering.
        public const int ENONE = 0, EINVALID_COMMAND = 2, EINVALID_PARAMETER = 3, ENO_PERMISSION = 7, ENO_DATA = 8, EGENERAL = 1;
        const int EVENT_EMV = 11, EVENT_BANK = 14, EVENT_INTERNET = 15;
        // Transaction types (DF10) that carry no card: end of day, test connection, TMS update.
        static readonly int[] ServiceTypes = { 10, 14, 15 };
        const int END_OF_DAY = 10, TMS_UPDATE = 15, VOID_PURCHASE = 7, VOID_AUTHORIZATION = 9;
        // Header tags DF28-DF31 and DF2A-DF2D, as the terminal keeps them for its receipts.
        static readonly uint[] HeaderTags = { 0xDF28, 0xDF29, 0xDF2A, 0xDF2B, 0xDF2C, 0xDF2D, 0xDF2E, 0xDF2F, 0xDF30, 0xDF31 };

        /// <summary>Where the frames go, each whole.</summary>
        public Action<byte[]> Output;

        // The terminal.
        public string FirmwareName = "PINPAD APP";
        public uint AppVersion = 0x01020304;
        public string ModelName = "PP500";
        public string SerialNumber = "2612000042";
        public uint Serial = 12000042;
        public uint FirmwareVersion = 0x02000107;
        public string TerminalId = "TID00042";
        public byte Menu = 1;
        public string Currency = "BGN";
        public int Mtu = 1024;
        public Dictionary<uint, byte[]> Header = new Dictionary<uint, byte[]>();
        public bool TmsUpdateRequired = false;
        /// <summary>End of day is required once the journal holds this many records.</summary>
        public int EndOfDayLimit = 500;

        // The bank host the terminal dials; none means it approves offline.
        public string BankAddress = null;
        public int BankPort = 0;
        /// <summary>1 TCP, 3 TLS.</summary>
        public int BankSocketType = 1;

        // The card presented.
        public (string Name, string Aid)[] Applications = { ("VISA CREDIT", "A0000000031010") };
        public string Pan = "4111111111111111";
        public string CardholderName = "IVAN IVANOV";
        public byte Interface = 0;
        public byte Signature = 0;

        /// <summary>The sizes of the bank data chunks the terminal was sent.</summary>
        public List<int> BankChunks = new List<int>();

        private readonly object sendLock = new object();
        private readonly List<byte> input = new List<byte>();
        private readonly List<List<(uint Tag, byte[] Value)>> journal = new List<List<(uint Tag, byte[] Value)>>();
        private List<(uint Tag, byte[] Value)> current;
        private int cursor = -1;
        private int stan = 0;
        private bool reversal = false;
        private bool menuHidden = false;
        private TimeSpan clockOffset = TimeSpan.Zero;
        private CancellationTokenSource transaction;
        private TaskCompletionSource<int> selection, socketOpened;
        private TaskCompletionSource<byte[]> bankReply;
        private List<byte> bankData = new List<byte>();

        public PinPadDevice()
        {
            Header[0xDF2D] = Encoding.ASCII.GetBytes("MERCHANT LTD");
            Header[0xDF2C] = Encoding.ASCII.GetBytes("SOFIA");
        }

        public DateTime Now
        {
            get { return DateTime.Now + clockOffset; }
        }

        /// <summary>Takes what the link carried, in any chunking.</summary>
        public void Feed(byte[] data, int offset, int count)
        {
            lock (input)
            {
                input.AddRange(new ArraySegment<byte>(data, offset, count));
                while (true)
                {
                    int start = input.IndexOf((byte)'>');
                    if (start < 0)
                        input.Clear();
                    if (start > 0)
                        input.RemoveRange(0, start);
                    if (input.Count < 5)
                        return;
                    int length = (input[3] << 8) | input[4];
                    if (input.Count < 6 + length)
                        return;
                    byte[] frame = input.GetRange(0, 6 + length).ToArray();
                    input.RemoveRange(0, 6 + length);
                    byte sum = 0;
                    for (int i = 0; i < frame.Length - 1; i++)
                        sum ^= frame[i];
                    if (sum == frame[frame.Length - 1])
                        Command(frame[1], frame.AsSpan(5, length).ToArray());
                }
            }
        }

        private void Send(int code, int status, byte[] payload)
        {
            byte[] frame = new byte[6 + payload.Length];
            frame[0] = (byte)'>';
            frame[1] = (byte)code;
            frame[2] = (byte)status;
            frame[3] = (byte)(payload.Length >> 8);
            frame[4] = (byte)payload.Length;
            payload.CopyTo(frame, 5);
            for (int i = 0; i < frame.Length - 1; i++)
                frame[frame.Length - 1] ^= frame[i];
            lock (sendLock)
                Output?.Invoke(frame);
        }

        private void Reply(byte[] payload) => Send(0, ENONE, payload ?? new byte[0]);

        private void Command(int code, byte[] payload)
        {
            try
            {
                if (code == 0x01)
                    Reply(DeviceInfo());
                else if (code == 0x3D && payload.Length > 0)
                    Terminal(payload[0], payload.AsSpan(1).ToArray());
                else if (code == 0x40 && payload.Length > 0)
                    Internet(payload[0], payload.AsSpan(1).ToArray());
                else
                    Send(0, EINVALID_COMMAND, new byte[0]);
            }
            catch (Exception)
            {
                Send(0, EINVALID_PARAMETER, new byte[0]);
            }
        }

        private byte[] DeviceInfo()
        {
            var info = new List<byte> { 0x12 };
            info.AddRange(BitConverter.GetBytes(AppVersion));
            info.AddRange(Fixed(FirmwareName, 16));
            info.AddRange(Fixed(SerialNumber, 16));
            info.AddRange(BitConverter.GetBytes(Serial));
            info.AddRange(BitConverter.GetBytes(1u));
            info.AddRange(Encoding.ASCII.GetBytes(ModelName));
            return info.ToArray();
        }

        private static byte[] Fixed(string text, int length)
        {
            byte[] field = new byte[length];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(length, text.Length), field, 0);
            return field;
        }

        private void Terminal(int sub, byte[] data)
        {
            switch (sub)
            {
                case 0x00:
                    Reply(null);
                    break;
                case 0x01:
                    var sent = Tlv.Decode(data, 1);
                    transaction = new CancellationTokenSource();
                    Reply(null);
                    var token = transaction.Token;
                    Task.Run(() => RunTransaction(data[0], sent, token));
                    break;
                case 0x02:
                    ReplyRecord(current, data, 0);
                    break;
                case 0x03:
                    transaction?.Cancel();
                    Reply(null);
                    break;
                case 0x04:
                    int next = ((data[0] << 8) | data[1]) switch { 1 => 0, 2 => cursor + 1, 3 => journal.Count - 1, 4 => cursor - 1, _ => throw new ArgumentException() };
                    if (next >= 0 && next < journal.Count)
                        cursor = next;
                    ReplyRecord(next >= 0 && next < journal.Count ? journal[next] : null, data, 2);
                    break;
                case 0x06:
                    var info = new List<byte>();
                    info.AddRange(Fixed(ModelName, 20));
                    info.AddRange(Fixed(SerialNumber, 10));
                    info.AddRange(BigEndian(FirmwareVersion, 4));
                    info.AddRange(Fixed(TerminalId, 8));
                    info.Add(Menu);
                    Reply(info.ToArray());
                    break;
                case 0x07:
                    DateTime now = Now;
                    Reply(new byte[] { (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, (byte)now.Hour, (byte)now.Minute, (byte)now.Second });
                    break;
                case 0x08:
                    clockOffset = new DateTime(2000 + data[0], data[1], data[2], data[3], data[4], data[5]) - DateTime.Now;
                    Reply(null);
                    break;
                case 0x1A:
                    int required = journal.Count >= EndOfDayLimit ? 1 : TmsUpdateRequired ? 2 : 0;
                    Reply(new byte[] { (byte)(reversal ? 'R' : 0), (byte)required });
                    break;
                case 0x1C:
                    if (data.Length == 1 && data[0] == 0x01)
                    {
                        Reply(Tlv.Encode(new[] { (0xDF800Eu, new byte[] { (byte)(menuHidden ? 1 : 0) }) }));
                        break;
                    }
                    var setting = Tlv.Decode(data, 0).Single(t => t.Tag == 0xDF800E);
                    menuHidden = setting.Value[0] != 0;
                    Reply(null);
                    break;
                case 0x24:
                    int number = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
                    ReplyRecord(journal.FirstOrDefault(r => Stan(r) == number), data, 4);
                    break;
                case 0x25:
                    if (selection == null || data[0] >= Applications.Length)
                    {
                        Send(0, selection == null ? ENO_PERMISSION : EINVALID_PARAMETER, new byte[0]);
                        break;
                    }
                    Reply(null);
                    selection.TrySetResult(data[0]);
                    break;
                case 0x37:
                    Reply(Tlv.Encode(HeaderTags.Where(Header.ContainsKey).Select(t => (t, Header[t]))));
                    break;
                default:
                    Send(0, EINVALID_COMMAND, new byte[0]);
                    break;
            }
        }

        private void Internet(int sub, byte[] data)
        {
            switch (sub)
            {
                case 0x01:
                    BankChunks.Add(data.Length);
                    bankData.AddRange(data);
                    Reply(null);
                    if (bankData.Count >= 2 && bankData.Count >= 2 + ((bankData[0] << 8) | bankData[1]))
                        bankReply?.TrySetResult(bankData.Skip(2).ToArray());
                    break;
                case 0x02:
                    Reply(null);
                    if (data[0] == 0x01)
                        socketOpened?.TrySetResult(data[1]);
                    else if (data[0] == 0x03 && data[1] != 0)
                        // The request did not reach the bank, so no answer comes.
                        bankReply?.TrySetException(new TimeoutException());
                    break;
                case 0x03:
                    Reply(BigEndian((uint)Mtu, 2));
                    break;
                default:
                    Send(0, EINVALID_COMMAND, new byte[0]);
                    break;
            }
        }

        private void ReplyRecord(List<(uint Tag, byte[] Value)> record, byte[] data, int tagsAt)
        {
            if (record == null)
            {
                Send(0, ENO_DATA, new byte[0]);
                return;
            }
            var wanted = Tlv.ReadTagList(data, tagsAt);
            Reply(Tlv.Encode(record.Where(t => wanted.Contains(t.Tag))));
        }

        private static int Stan(List<(uint Tag, byte[] Value)> record)
        {
            return int.Parse(Convert.ToHexString(record.Single(t => t.Tag == 0x9F41).Value));
        }

        private static byte[] BigEndian(uint value, int length)
        {
            byte[] bytes = new byte[length];
            for (int i = length - 1; i >= 0; i--, value >>= 8)
                bytes[i] = (byte)value;
            return bytes;
        }

        private static byte[] Bcd(string digits) => Convert.FromHexString(digits);

        private void Status(int status) => Send(EVENT_EMV, 0, new byte[] { 0x82, 0, 0, 2, (byte)(status >> 8), (byte)status });

        private async Task RunTransaction(int type, List<(uint Tag, byte[] Value)> sent, CancellationToken token)
        {
            try
            {
                var record = new List<(uint Tag, byte[] Value)>();
                record.AddRange(HeaderTags.Where(Header.ContainsKey).Select(t => (t, Header[t])));
                record.Add((0xDF10u, new byte[] { (byte)type }));
                record.AddRange(sent.Where(t => new uint[] { 0x81, 0x9F04, 0xDF63, 0xDF01, 0xDF03 }.Contains(t.Tag)));
                DateTime now = Now;
                record.Add((0x9Au, Bcd(now.ToString("yyMMdd"))));
                record.Add((0x9F21u, Bcd(now.ToString("HHmmss"))));
                int number = Interlocked.Increment(ref stan);
                record.Add((0x9F41u, Bcd(number.ToString("D8"))));
                record.Add((0x9F1Cu, Encoding.ASCII.GetBytes(TerminalId)));
                record.Add((0xDF27u, Encoding.ASCII.GetBytes(Currency)));

                if (!ServiceTypes.Contains(type))
                {
                    Status(21);
                    var application = Applications[0];
                    if (Applications.Length > 1)
                    {
                        Status(242);
                        selection = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                        Send(EVENT_BANK, 0, new byte[] { 0x3F }.Concat(Tlv.Encode(Applications.Select(a => (0xDFC101u, Encoding.ASCII.GetBytes(a.Name))))).ToArray());
                        application = Applications[await selection.Task.WaitAsync(TimeSpan.FromSeconds(30), token)];
                        selection = null;
                    }
                    Status(22);
                    string masked = Pan.Substring(0, 6) + new string('*', Pan.Length - 10) + Pan.Substring(Pan.Length - 4);
                    var card = new List<(uint Tag, byte[] Value)>
                    {
                        (0xDF0A, Encoding.ASCII.GetBytes(masked)),
                        (0x5F20, Encoding.ASCII.GetBytes(CardholderName)),
                        (0xDF25, new byte[] { Interface }),
                        (0x9F06, Convert.FromHexString(application.Aid)),
                        (0xDF23, new byte[] { Signature }),
                    };
                    record.AddRange(card);
                    Send(EVENT_BANK, 0, new byte[] { 0x02 }.Concat(Tlv.Encode(card.Take(4))).ToArray());
                }

                int result = 0, error = 0, hostCode = 0, completion = 0;
                string authorization = null, hostReference = null;
                if (BankAddress != null)
                {
                    Status(27);
                    var answer = await AskBank(record, token);
                    if (answer == null)
                    {
                        result = 2;
                        error = EGENERAL;
                        completion = 1;
                        reversal = true;
                    }
                    else
                    {
                        hostCode = answer.Single(t => t.Tag == 0xDF09).Value[0];
                        result = hostCode == 0 ? 0 : 1;
                        authorization = answer.Where(t => t.Tag == 0xDF08).Select(t => Encoding.ASCII.GetString(t.Value)).FirstOrDefault();
                        hostReference = answer.Where(t => t.Tag == 0xDF07).Select(t => Encoding.ASCII.GetString(t.Value)).FirstOrDefault();
                        reversal = false;
                    }
                }
                else
                {
                    authorization = "L" + number.ToString("D5");
                }
                if (type == VOID_PURCHASE || type == VOID_AUTHORIZATION)
                    authorization = sent.Where(t => t.Tag == 0xDF02).Select(t => Encoding.ASCII.GetString(t.Value)).FirstOrDefault() ?? authorization;

                record.Add((0xDF05u, new byte[] { (byte)result }));
                record.Add((0xDF06u, BigEndian((uint)error, 2)));
                record.Add((0xDF09u, new byte[] { (byte)hostCode }));
                record.Add((0xDF12u, new byte[] { (byte)completion }));
                if (result == 0 && authorization != null)
                    record.Add((0xDF08u, Encoding.ASCII.GetBytes(authorization)));
                if (result == 0 && hostReference != null)
                    record.Add((0xDF07u, Encoding.ASCII.GetBytes(hostReference)));

                lock (input)
                {
                    current = record;
                    if (!ServiceTypes.Contains(type))
                        journal.Add(record);
                }
                if (type == TMS_UPDATE && result == 0)
                    TmsUpdateRequired = false;

                Status(result == 0 ? 3 : 7);
                Send(EVENT_BANK, 0, new byte[] { 0x10 }.Concat(Tlv.Encode(record.Where(t => t.Tag == 0x9F41 || t.Tag == 0xDF05 || t.Tag == 0xDF10))).ToArray());
                Send(EVENT_BANK, 0, new byte[] { 0x01 }.Concat(Tlv.Encode(record)).ToArray());

                if (type == END_OF_DAY && result == 0)
                {
                    lock (input)
                    {
                        journal.Clear();
                        cursor = -1;
                    }
                    reversal = false;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Opens the terminal's internet connection to the bank through the host library, sends the
        /// request and waits for the answer; null when the bank can't be reached.
        /// </summary>
        private async Task<List<(uint Tag, byte[] Value)>> AskBank(List<(uint Tag, byte[] Value)> record, CancellationToken token)
        {
            socketOpened = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            bankReply = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            bankData = new List<byte>();
            var open = new List<byte> { 0x01, 0x00, (byte)BankSocketType };
            open.AddRange(IPAddress.Parse(BankAddress).GetAddressBytes());
            open.AddRange(BigEndian((uint)BankPort, 2));
            open.AddRange(BigEndian(30, 2));
            Send(EVENT_INTERNET, 0, open.ToArray());
            try
            {
                if (await socketOpened.Task.WaitAsync(TimeSpan.FromSeconds(30), token) != 0)
                    return null;

                byte[] request = Tlv.Encode(record.Where(t => new uint[] { 0xDF10, 0x81, 0x9F41, 0x9F1C, 0xDF0A }.Contains(t.Tag)));
                Send(EVENT_INTERNET, 0, new byte[] { 0x03, 0x00 }.Concat(BigEndian((uint)request.Length, 2)).Concat(request).ToArray());
                byte[] answer = await bankReply.Task.WaitAsync(TimeSpan.FromSeconds(30), token);
                Send(EVENT_INTERNET, 0, new byte[] { 0x02 });
                return Tlv.Decode(answer, 0);
            }
            catch (TimeoutException)
            {
                Send(EVENT_INTERNET, 0, new byte[] { 0x02 });
                return null;
            }
        }

        /// <summary>
        /// Runs the terminal on a serial device path, such as the far end of a socat pty pair,
        /// until the device closes.
        /// </summary>
        public void RunOn(string devicePath)
        {
            using var device = new FileStream(devicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Output = frame => { device.Write(frame, 0, frame.Length); device.Flush(); };
            byte[] buffer = new byte[512];
            int bytes;
            while ((bytes = device.Read(buffer, 0, buffer.Length)) > 0)
                Feed(buffer, 0, bytes);
        }
    }

    /// <summary>
    /// The tag-length-value records that the terminal and the bank host exchange.
    /// </summary>
    public static class Tlv
    {
        public static byte[] Encode(IEnumerable<(uint Tag, byte[] Value)> records)
        {
            var data = new List<byte>();
            foreach (var (tag, value) in records)
            {
                for (int shift = 24; shift > 0; shift -= 8)
                    if ((tag >> shift) != 0)
                        data.Add((byte)(tag >> shift));
                data.Add((byte)tag);
                if (value.Length > 127)
                    data.AddRange(new byte[] { 0x82, (byte)(value.Length >> 8) });
                data.Add((byte)value.Length);
                data.AddRange(value);
            }
            return data.ToArray();
        }

        private static uint ReadTag(byte[] data, ref int i)
        {
            uint tag = data[i++];
            if ((tag & 0x1F) == 0x1F)
            {
                do
                    tag = (tag << 8) | data[i++];
                while ((data[i - 1] & 0x80) != 0);
            }
            return tag;
        }

        public static List<(uint Tag, byte[] Value)> Decode(byte[] data, int offset)
        {
            var records = new List<(uint Tag, byte[] Value)>();
            for (int i = offset; i < data.Length;)
            {
                uint tag = ReadTag(data, ref i);
                int length = data[i++];
                if (length > 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    while (count-- > 0)
                        length = (length << 8) | data[i++];
                }
                records.Add((tag, data.AsSpan(i, length).ToArray()));
                i += length;
            }
            return records;
        }

        public static List<uint> ReadTagList(byte[] data, int offset)
        {
            var tags = new List<uint>();
            for (int i = offset; i < data.Length;)
                tags.Add(ReadTag(data, ref i));
            return tags;
        }
    }
}
