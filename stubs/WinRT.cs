// Stand-in for the Windows Runtime's device enumeration, Bluetooth LE and buffer APIs (the OS
// stack around the BLE radio), with only the members that WindowsBLE.cs and DTWindowsBLEComm.cs
// call, over the peripherals of BlePeripheral.cs. Async members return Task.
using System.Text;
using Stubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes) => Bytes = (byte[])bytes.Clone();

        public uint Length => (uint)Bytes.Length;
    }

    public class DataReader
    {
        private readonly byte[] bytes;
        private int position = 0;

        private DataReader(byte[] bytes) => this.bytes = bytes;

        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteBuffer)buffer).Bytes);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        /// <summary>
        /// The array is copied here, unlike the Windows Runtime's AsBuffer, which wraps the array
        /// so that later changes to it show through the buffer.
        /// </summary>
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value) => new ByteBuffer(value);
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint,
    }

    public enum DeviceWatcherStatus
    {
        Created,
        Started,
        EnumerationCompleted,
        Stopped,
    }

    public class DeviceInformation
    {
        public const string NameKey = "System.ItemNameDisplay", AddressKey = "System.Devices.Aep.DeviceAddress", SignalKey = "System.Devices.Aep.SignalStrength";

        private readonly Dictionary<string, object> properties;

        internal DeviceInformation(BlePeripheral peripheral)
        {
            Id = IdOf(peripheral);
            properties = new Dictionary<string, object> { { AddressKey, peripheral.Address }, { SignalKey, peripheral.Rssi } };
            if (!peripheral.NameLate)
                properties[NameKey] = Name = peripheral.Name;
        }

        internal static string IdOf(BlePeripheral peripheral) => "BluetoothLE#" + peripheral.Address;

        public string Id { get; }
        public string Name { get; private set; } = "";
        public IReadOnlyDictionary<string, object> Properties => properties;

        public void Update(DeviceInformationUpdate update)
        {
            foreach (var property in update.Properties)
                properties[property.Key] = property.Value;
            if (update.Properties.ContainsKey(NameKey))
                Name = (string)update.Properties[NameKey];
        }

        /// <summary>A watcher over the peripherals in range; the filter and kind are not read.</summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new DeviceWatcher();
    }

    public class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id, string key, object value)
        {
            Id = id;
            Properties = new Dictionary<string, object> { { key, value } };
        }

        public string Id { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    public class DeviceWatcher
    {
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

        internal DeviceWatcher()
        {
            BlePeripheral.RssiChanged += peripheral =>
            {
                if (Status == DeviceWatcherStatus.Started || Status == DeviceWatcherStatus.EnumerationCompleted)
                    Updated?.Invoke(this, new DeviceInformationUpdate(DeviceInformation.IdOf(peripheral), DeviceInformation.SignalKey, peripheral.Rssi));
            };
        }

        /// <summary>
        /// Reports the peripherals in range in the background: Added for each, Updated for a name
        /// that comes late, then EnumerationCompleted.
        /// </summary>
        public void Start()
        {
            // Only a started watcher refuses to start again, so a watcher whose enumeration has
            // completed can start again; the Windows Runtime allows Start only from Created,
            // Stopped or Aborted.
            if (Status == DeviceWatcherStatus.Started)
                throw new InvalidOperationException();
            Status = DeviceWatcherStatus.Started;
            BlePeripheral[] peripherals = BlePeripheral.InRange.ToArray();
            Task.Run(() =>
            {
                foreach (var peripheral in peripherals.Where(_ => Status == DeviceWatcherStatus.Started))
                    Added?.Invoke(this, new DeviceInformation(peripheral));
                foreach (var peripheral in peripherals.Where(p => p.NameLate && Status == DeviceWatcherStatus.Started))
                    Updated?.Invoke(this, new DeviceInformationUpdate(DeviceInformation.IdOf(peripheral), DeviceInformation.NameKey, peripheral.Name));
                if (Status == DeviceWatcherStatus.Started)
                {
                    Status = DeviceWatcherStatus.EnumerationCompleted;
                    EnumerationCompleted?.Invoke(this, null);
                }
            });
        }

        public void Stop()
        {
            // The status goes straight to Stopped and Stopped fires at once on the caller's
            // thread; the Windows Runtime passes through Stopping and raises Stopped later.
            Status = DeviceWatcherStatus.Stopped;
            Stopped?.Invoke(this, null);
        }
    }

    public class DeviceInformationCustomPairing
    {
    }

    public class DevicePairingRequestedEventArgs
    {
        public DeviceInformation DeviceInformation { get; }

        /// <summary>
        /// Accept does nothing here, and DeviceInformation is never set, so it is always null.
        /// </summary>
        public void Accept()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Cached,
        Uncached,
    }

    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected,
    }

    public class BluetoothLEDevice : IDisposable
    {
        internal readonly BlePeripheral Peripheral;

        private BluetoothLEDevice(BlePeripheral peripheral)
        {
            Peripheral = peripheral;
            // The peripheral is connected as soon as FromIdAsync finds it; the Windows Runtime
            // hands back the device object and connects only when GATT is used.
            peripheral.Connect();
            peripheral.Dropped += OnDropped;
        }

        public string Name => Peripheral.Name;
        public BluetoothConnectionStatus ConnectionStatus => Peripheral.Connected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        /// <summary>Connects to the peripheral in range with that id; null when there is none.</summary>
        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            var peripheral = BlePeripheral.InRange.FirstOrDefault(p => Windows.Devices.Enumeration.DeviceInformation.IdOf(p) == deviceId);
            return Task.FromResult(peripheral == null ? null : new BluetoothLEDevice(peripheral));
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync() => GetGattServicesAsync(BluetoothCacheMode.Cached);

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            var status = Peripheral.Connected ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable;
            return Task.FromResult(new GattDeviceServicesResult(status, Peripheral.Services.Select(s => new GattDeviceService(this, s)).ToList()));
        }

        /// <summary>
        /// Fires only when the peripheral drops, never when it connects.
        /// </summary>
        private void OnDropped() => ConnectionStatusChanged?.Invoke(this, null);

        public void Dispose()
        {
            Peripheral.Dropped -= OnDropped;
            Peripheral.Disconnect();
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    using Windows.Devices.Bluetooth;

    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify,
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse,
    }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice device;

        internal GattDeviceService(BluetoothLEDevice device, Guid uuid)
        {
            this.device = device;
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            return Task.FromResult(new GattCharacteristicsResult { Characteristics = device.Peripheral.Characteristics.Select(c => new GattCharacteristic(device, c)).ToList() });
        }

        public void Dispose()
        {
        }
    }

    public class GattCharacteristicsResult
    {
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public class GattReadResult
    {
        public IBuffer Value { get; internal set; }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;
        private bool notify = false;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid)
        {
            this.device = device;
            Uuid = uuid;
            device.Peripheral.Notified += (characteristic, value) =>
            {
                if (characteristic == Uuid && notify && device.ConnectionStatus == BluetoothConnectionStatus.Connected)
                    ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = new ByteBuffer(value) });
            };
        }

        public Guid Uuid { get; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattReadResult> ReadValueAsync() => Task.FromResult(new GattReadResult { Value = new ByteBuffer(device.Peripheral.Read(Uuid)) });

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value) => WriteValueAsync(value, GattWriteOption.WriteWithResponse);

        /// <summary>
        /// The write option is ignored, so writes with and without response behave alike.
        /// </summary>
        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            device.Peripheral.Write(Uuid, ((ByteBuffer)value).Bytes);
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            // Always reports Success, even when the device is disconnected, whereas a value write
            // then gives Unreachable.
            notify = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return Task.FromResult(GattCommunicationStatus.Success);
        }
    }
}
