// Stand-in for Plugin.BLE (the phone's BLE stack around the radio; not served by NuGet), with only
// the members that DTBLEComm.cs calls, over the peripherals of BlePeripheral.cs.
using System.Text;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Stubs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static readonly BluetoothLE Current = new BluetoothLE();
    }

    public class BluetoothLE
    {
        public IAdapter Adapter { get; } = new Adapter();
    }

    internal class Adapter : IAdapter
    {
        private readonly Dictionary<BlePeripheral, Device> devices = new Dictionary<BlePeripheral, Device>();
        private readonly List<Device> connected = new List<Device>();
        private CancellationTokenSource scan;

        public int ScanTimeout { get; set; } = 10000;
        public event EventHandler ScanTimeoutElapsed;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        private Device For(BlePeripheral peripheral)
        {
            lock (devices)
            {
                if (!devices.ContainsKey(peripheral))
                {
                    devices[peripheral] = new Device(peripheral);
                    peripheral.Dropped += () =>
                    {
                        if (Forget(devices[peripheral]))
                            DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = devices[peripheral] });
                    };
                }
                return devices[peripheral];
            }
        }

        private bool Forget(Device device)
        {
            lock (connected)
                return connected.Remove(device);
        }

        /// <summary>Reports the peripherals in range that offer a listed service; the scan ends after ScanTimeout ms.</summary>
        public Task StartScanningForDevicesAsync(Guid[] serviceUuids)
        {
            scan?.Cancel();
            scan = new CancellationTokenSource();
            // Discovered devices are reported synchronously, inside this call and before it
            // returns, for the peripherals in range at that moment.
            foreach (var peripheral in BlePeripheral.InRange.ToArray().Where(p => p.Offers(serviceUuids)))
                DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = For(peripheral) });
            Task.Delay(ScanTimeout, scan.Token).ContinueWith(t => ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty), TaskContinuationOptions.OnlyOnRanToCompletion);
            // The returned task is already complete, unlike Plugin.BLE, whose task runs until the
            // scan times out or is stopped.
            return Task.CompletedTask;
        }

        public Task StopScanningForDevicesAsync()
        {
            scan?.Cancel();
            return Task.CompletedTask;
        }

        public IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] services = null)
        {
            return BlePeripheral.InRange.ToArray().Where(p => (p.Paired || p.Connected) && p.Offers(services)).Select(For).ToList();
        }

        public Task ConnectToDeviceAsync(IDevice device)
        {
            ((Device)device).Peripheral.Connect();
            lock (connected)
                connected.Add((Device)device);
            return Task.CompletedTask;
        }

        /// <summary>A device that is not connected is left alone.</summary>
        public Task DisconnectDeviceAsync(IDevice device)
        {
            if (Forget((Device)device))
            {
                ((Device)device).Peripheral.Disconnect();
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            }
            return Task.CompletedTask;
        }
    }

    internal class Device : IDevice
    {
        internal readonly BlePeripheral Peripheral;

        internal Device(BlePeripheral peripheral) => Peripheral = peripheral;

        public Guid Id => Peripheral.Id;
        public string Name => Peripheral.Name;

        public Task<IReadOnlyList<IService>> GetServicesAsync()
        {
            // Every service here lists all of the peripheral's characteristics, unlike Plugin.BLE,
            // where a service gives only its own.
            return Task.FromResult<IReadOnlyList<IService>>(Peripheral.Services.Select(s => new Service(Peripheral)).ToList());
        }
    }

    internal class Service : IService
    {
        private readonly BlePeripheral peripheral;

        internal Service(BlePeripheral peripheral) => this.peripheral = peripheral;

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync()
        {
            return Task.FromResult<IReadOnlyList<ICharacteristic>>(peripheral.Characteristics.Select(c => new Characteristic(peripheral, c)).ToList());
        }
    }

    internal class Characteristic : ICharacteristic
    {
        private readonly BlePeripheral peripheral;
        private volatile byte[] value = new byte[0];
        private bool updates = false;

        internal Characteristic(BlePeripheral peripheral, Guid id)
        {
            this.peripheral = peripheral;
            Id = id;
            peripheral.Notified += (characteristic, data) =>
            {
                if (characteristic == Id && updates)
                {
                    value = data;
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs { Characteristic = this });
                }
            };
        }

        public Guid Id { get; }
        public byte[] Value => value;
        public string StringValue => Encoding.ASCII.GetString(value);
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Task<byte[]> ReadAsync()
        {
            value = peripheral.Read(Id);
            return Task.FromResult(value);
        }

        public Task WriteAsync(byte[] data)
        {
            peripheral.Write(Id, data);
            return Task.CompletedTask;
        }

        public Task StartUpdatesAsync()
        {
            updates = true;
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IAdapter
    {
        int ScanTimeout { get; set; }
        event EventHandler ScanTimeoutElapsed;
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        Task StartScanningForDevicesAsync(Guid[] serviceUuids);
        Task StopScanningForDevicesAsync();
        IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] services = null);
        Task ConnectToDeviceAsync(IDevice device);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync();
    }

    public interface IService
    {
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        byte[] Value { get; }
        string StringValue { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task<byte[]> ReadAsync();
        Task WriteAsync(byte[] data);
        Task StartUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public ICharacteristic Characteristic { get; set; }
    }
}
