// Stand-in for the BLE radio (a device): the peripherals in range, each wired to a PIN pad
// stand-in. What is written to "to" goes into the pad, its frames come back as notifications on
// "from" in chunks of at most 20 bytes; "check power" reads "0" until the peripheral's own name is
// written to "power on", then "1" a moment later; "control" answers a command with a notification.
// The WinRT and Plugin.BLE stand-ins in this folder show these peripherals to the library.
using System.Text;

namespace Stubs
{
    public class BlePeripheral
    {
        public static readonly Guid PinPadService = new Guid("D839FC3C-84DD-4C36-9126-187B07255125");
        public static readonly Guid FromPeripheral = new Guid("1F6B14C9-97FA-4F1E-AAA6-7E152FDD04F4");
        public static readonly Guid ToPeripheral = new Guid("B378DB85-4EC3-4DAA-828E-1B99607BD6A0");
        public static readonly Guid CheckPower = new Guid("22FFC547-1BEF-48E2-AA87-B87E23AC0BBD");
        public static readonly Guid PowerOn = new Guid("F953144B-E33A-4079-B202-E3D7C1F3DBB0");
        public static readonly Guid Control = new Guid("D353144B-E33A-4079-B202-E3D7C1F3DB45");

        /// <summary>The peripherals in range.</summary>
        public static readonly List<BlePeripheral> InRange = new List<BlePeripheral>();

        /// <summary>Raised when a peripheral's signal strength changes.</summary>
        public static event Action<BlePeripheral> RssiChanged;

        public readonly Guid Id = Guid.NewGuid();
        public readonly string Name;
        /// <summary>"aa:bb:cc:dd:ee:ff"</summary>
        public readonly string Address;
        /// <summary>Null while it has no signal to report.</summary>
        public int? Rssi;
        public bool Paired = false;
        /// <summary>First seen without a name, which comes in a later advertisement.</summary>
        public bool NameLate = false;
        public Guid[] Services = { PinPadService };
        /// <summary>One without "check power" is always on.</summary>
        public Guid[] Characteristics = { FromPeripheral, ToPeripheral, CheckPower, PowerOn, Control };
        public string Pin = "0000000000000000";
        public readonly PinPadDevice Pad = new PinPadDevice();
        public bool Connected { get; private set; }
        public bool Powered => powered || !Characteristics.Contains(CheckPower);

        /// <summary>A characteristic's new value, notified while a central is connected.</summary>
        public event Action<Guid, byte[]> Notified;
        /// <summary>The link was lost.</summary>
        public event Action Dropped;

        private readonly Dictionary<Guid, byte[]> values = new Dictionary<Guid, byte[]>();
        private Task radio = Task.CompletedTask;
        private bool powered = false;

        public BlePeripheral(string name, string address, int rssi)
        {
            Name = name;
            Address = address;
            Rssi = rssi;
            Pad.Output = frame =>
            {
                for (int i = 0; i < frame.Length; i += 20)
                    Notify(FromPeripheral, frame.AsSpan(i, Math.Min(20, frame.Length - i)).ToArray());
            };
        }

        public bool Offers(IEnumerable<Guid> services) => services == null || !services.Any() || Services.Intersect(services).Any();

        public void Connect() => Connected = true;

        public void Disconnect() => Connected = false;

        public void Drop()
        {
            Connected = false;
            Dropped?.Invoke();
        }

        public void SetRssi(int? rssi)
        {
            Rssi = rssi;
            RssiChanged?.Invoke(this);
        }

        public byte[] Read(Guid characteristic)
        {
            if (characteristic == CheckPower)
                return Encoding.ASCII.GetBytes(Powered ? "1" : "0");
            lock (values)
                return values.GetValueOrDefault(characteristic, new byte[0]);
        }

        /// <summary>Writes arrive in order, after the call.</summary>
        public void Write(Guid characteristic, byte[] value)
        {
            if (!Connected || value.Length > 20)
                throw new InvalidOperationException(Connected ? "Longer than the link carries" : "Not connected");
            string text = Encoding.ASCII.GetString(value);
            if (characteristic == ToPeripheral && Powered)
                OnRadio(() => Pad.Feed(value, 0, value.Length));
            else if (characteristic == PowerOn && text == Name && !Powered)
                OnRadio(() => Task.Delay(200).ContinueWith(_ => OnRadio(() => { powered = true; Notify(CheckPower, Read(CheckPower)); })));
            else if (characteristic == Control)
                OnRadio(() => Notify(Control, Encoding.ASCII.GetBytes(text.StartsWith("PIN=") && text.Substring(4) == Pin ? "OK" : "ERROR")));
        }

        /// <summary>
        /// Runs action after what the radio has queued. What the peripheral does carries nothing of
        /// the writer's execution context, as over the air.
        /// </summary>
        private void OnRadio(Action action)
        {
            lock (values)
                using (ExecutionContext.SuppressFlow())
                    radio = radio.ContinueWith(_ => action(), TaskScheduler.Default);
        }

        private void Notify(Guid characteristic, byte[] value)
        {
            lock (values)
                values[characteristic] = value;
            if (Connected)
                Notified?.Invoke(characteristic, value);
        }
    }
}
