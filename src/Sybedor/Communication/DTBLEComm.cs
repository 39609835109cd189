/*
 * Drives Bluetooth Low Energy devices through the Plugin.BLE adapter. The static BLE class scans
 * for devices that advertise a fixed set of service UUIDs, lists the ones the system already
 * knows, and wraps each one in a DTBLEComm. DTBLEComm.ConnectAsync connects and finds four
 * characteristics by UUID. If the power characteristic asks for it, it powers the peripheral on,
 * then subscribes to notifications that feed the base class receive buffer. Outgoing data goes out
 * in 20-byte writes. The shared ConnectedDevices list is locked on itself, and it lets the
 * adapter's disconnect and connection-lost events find the matching DTBLEComm, close it and raise
 * its disconnected event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using Plugin.BLE.Abstractions.Contracts;
using Microsoft.Maui.ApplicationModel;

namespace Sybedor.Communication
{
    public static class BLE
    {
        static internal Plugin.BLE.Abstractions.Contracts.IAdapter adapterBLE;

        public delegate void OnDeviceDiscoveredEventHandler(DTBaseComm device);
        public static event OnDeviceDiscoveredEventHandler OnDeviceDiscovered = null;

        public delegate void OnScanFinishedEventHandler();
        public static event OnScanFinishedEventHandler OnScanFinished = null;

        /// <summary>
        /// Runs once, before BLE is first used, so every scan and connection shares one adapter and
        /// its handlers are attached only once. ScanTimeout is in milliseconds, so a scan runs at
        /// most 50 seconds before Adapter_ScanTimeoutElapsed stops it and raises OnScanFinished.
        /// </summary>
        static BLE()
        {
            adapterBLE = Plugin.BLE.CrossBluetoothLE.Current.Adapter;
            adapterBLE.ScanTimeout = 50000;
            adapterBLE.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;

            adapterBLE.DeviceDiscovered += Adapter_DeviceDiscovered;
            adapterBLE.DeviceConnectionLost += AdapterBLE_DeviceConnectionLost;
            adapterBLE.DeviceDisconnected += AdapterBLE_DeviceDisconnected;
        }

        static public DTBaseComm[] GetRegisteredBLEDevices()
        {
            Guid[] serviceUuid = ServicesLists();
            // Returns devices the system already reports as connected or paired that expose any
            // listed service, each marked Paired. These are new wrappers, not the instances held
            // in ConnectedDevices.
            return adapterBLE.GetSystemConnectedOrPairedDevices(serviceUuid).Select(dev => new DTBLEComm(dev) { Paired = true }).ToArray();
        }

        private static void AdapterBLE_DeviceDisconnected(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            IDevice device = e.Device;
            DTBLEComm comm;
            // The lookup compares IDevice references, so only devices that completed ConnectAsync,
            // and were therefore added to ConnectedDevices, are found. For any other device
            // nothing happens.
            lock (DTBLEComm.ConnectedDevices)
                comm = DTBLEComm.ConnectedDevices.FirstOrDefault(dev => dev.deviceBLE == device);

            // CloseAsync is started but not awaited, so the disconnected event below can fire
            // before the adapter disconnect and the list removal finish.
            comm?.CloseAsync();
            comm?.DeviceDisconnected();
        }

        private static void AdapterBLE_DeviceConnectionLost(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs e)
        {
            // An unexpected link loss is handled the same way as a normal disconnect.
            IDevice device = e.Device;
            DTBLEComm comm;
            lock (DTBLEComm.ConnectedDevices)
                comm = DTBLEComm.ConnectedDevices.FirstOrDefault(dev => dev.deviceBLE == device);

            comm?.CloseAsync();
            comm?.DeviceDisconnected();
        }

        static void Adapter_DeviceDiscovered(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            // Devices with a null or empty name are dropped, so listeners only see named devices.
            // Each report creates a fresh DTBLEComm.
            if (e.Device.Name != null && e.Device.Name.Length > 0)
            {
                DTBLEComm dev = new DTBLEComm(e.Device);
                OnDeviceDiscovered?.Invoke(dev);
            }
        }

        /// <summary>
        /// Event handlers must return void, so this is async void, and any exception from
        /// StopScanAsync is not seen by the adapter.
        /// </summary>
        private static async void Adapter_ScanTimeoutElapsed(object sender, EventArgs e)
        {
            await StopScanAsync();
        }

        public static Guid[] ServicesLists()
        {
            // Returns a new array on each call, and this same set filters both scans and the
            // known-device query. Guid parsing ignores case, so the lowercase entry matches its
            // uppercase form.
            Guid GenericComService = new Guid("D839FC3C-84DD-4C36-9126-187B07255126");
			Guid TransactionService = new Guid("d839fc3c-84dd-4c36-9126-187b07255111");
			Guid TransactionService2 = new Guid("D839FC3C-84DD-4C36-9126-187B07255115");
			Guid TransactionService3 = new Guid("D839FC3C-84DD-4C36-9126-187B07255125");
			Guid TransactionService4 = new Guid("D839FC3C-84DD-4C36-9126-187B07255103");
			Guid TransactionService5 = new Guid("D839FC3C-84DD-4C36-9126-187B07255301");
			Guid[] serviceUuid = { GenericComService,
			TransactionService, TransactionService2, TransactionService3, TransactionService4, TransactionService5 };
			return serviceUuid;
		}

		/// <summary>
		/// Callers cannot await this method or observe its exceptions. OnScanFinished is the only
		/// signal that scanning has ended. Location permission is requested first, but the scan
		/// starts whatever the result.
		/// </summary>
		public static async void StartScan()
        {
			await Permissions.RequestAsync<Permissions.LocationWhenInUse>();

			Guid GenericComService = new Guid("D839FC3C-84DD-4C36-9126-187B07255126");
			Guid TransactionService = new Guid("d839fc3c-84dd-4c36-9126-187B07255111");
			Guid TransactionService2 = new Guid("D839FC3C-84DD-4C36-9126-187B07255115");
			Guid TransactionService3 = new Guid("D839FC3C-84DD-4C36-9126-187B07255125");
			Guid TransactionService4 = new Guid("D839FC3C-84DD-4C36-9126-187B07255103");
			Guid TransactionService5 = new Guid("D839FC3C-84DD-4C36-9126-187B07255301");
			Guid[] serviceUuid = { GenericComService, 
				TransactionService, TransactionService2, TransactionService3, TransactionService4, TransactionService5 };
			
			await adapterBLE.StartScanningForDevicesAsync(serviceUuid);
        }

        /// <summary>
        /// Called by the timeout handler and by callers alike, and OnScanFinished is raised after
        /// every stop.
        /// </summary>
        public static async Task StopScanAsync()
        {
            await adapterBLE.StopScanningForDevicesAsync();
            if (OnScanFinished != null)
                OnScanFinished();
        }
    }

    public class DTBLEComm : DTBaseComm
    {
        private const int LocationPermissionsRequestCode = 1000;

        /// <summary>
        /// Shared by all instances, and every access locks the list itself. An instance is added at
        /// the end of ConnectAsync and removed by CloseAsync.
        /// </summary>
        internal static List<DTBLEComm> ConnectedDevices = new List<DTBLEComm>();

        internal IDevice deviceBLE;

        /// <summary>
        /// Matched against c.Id.ToString().ToLower(), so these strings must stay lowercase or
        /// nothing matches.
        /// </summary>
        private static string kCharacteristicFromPeripheralUUID = "1f6b14c9-97fa-4f1e-aaa6-7e152fdd04f4";
        private static string kCharacteristicToPeripheralUUID = "b378db85-4ec3-4daa-828e-1b99607bd6a0";
        private static string kCharacteristicCheckPowerUUID = "22ffc547-1bef-48e2-aa87-b87e23ac0bbd";
        private static string kCharacteristicPowerOnUUID = "f953144b-e33a-4079-b202-e3d7c1f3dbb0";

        public ICharacteristic characteristicFrom;
        public ICharacteristic characteristicTo;
        public ICharacteristic characteristicCheckPower;
        public ICharacteristic characteristicPowerOn;

        public IReadOnlyList<IService> Services { get; private set; }

        public DTBLEComm(IDevice device)
        {
            // Title and Description come from the device name and id. Paired starts false, and
            // GetRegisteredBLEDevices sets it to true.
            Title = device.Name;
            Description = device.Id.ToString();

            deviceBLE = device;
            PortType = CommPortType.BluetoothLowEnergy;
            Paired = false;
        }

        public override async Task ConnectAsync()
        {
            await BLE.adapterBLE.ConnectToDeviceAsync(deviceBLE);
            IReadOnlyList<IService> list = await deviceBLE.GetServicesAsync();

            // Walks every characteristic of every service. If a UUID appears more than once, the
            // last match wins.
            foreach(var s in list)
            {
                var chs = await s.GetCharacteristicsAsync();
                foreach (var c in chs)
                {
                    if (c.Id.ToString().ToLower() == kCharacteristicFromPeripheralUUID)
                        characteristicFrom = c;
                    if (c.Id.ToString().ToLower() == kCharacteristicToPeripheralUUID)
                        characteristicTo = c;
                    if (c.Id.ToString().ToLower() == kCharacteristicCheckPowerUUID)
                        characteristicCheckPower = c;
                    if (c.Id.ToString().ToLower() == kCharacteristicPowerOnUUID)
                        characteristicPowerOn = c;
                }
            }
            if(characteristicCheckPower != null)
            {
                await characteristicCheckPower.ReadAsync();
                string state = characteristicCheckPower.StringValue;

                int endTime;
                // Only a value other than "1" or "4" triggers power-on. In that case the device
                // name, as ASCII, is written to the power-on characteristic, and notifications are
                // started so StringValue can change.
                if(state != "1" && state != "4")
                {
                    byte[] powOn = System.Text.Encoding.ASCII.GetBytes(deviceBLE.Name);
                    await characteristicPowerOn.WriteAsync(powOn);
                    characteristicCheckPower.ValueUpdated += (o, args) =>
                    {
                        var bytes = args.Characteristic.Value;
                    };

                    await characteristicCheckPower.StartUpdatesAsync();
                    endTime = Environment.TickCount + 30000;

                    // Spins with no delay until notifications change StringValue to "1" or "4".
                    // Environment.TickCount is in milliseconds, so the limit is 30 seconds.
                    while (characteristicCheckPower.StringValue != "1" && characteristicCheckPower.StringValue != "4")
                    {
                        if (Environment.TickCount > endTime)
                        {
                            // The adapter connection is dropped, so the device is not left
                            // connected.
                            await CloseAsync();
                            throw new TimeoutException("Failed to connect to device!");
                        }
                    }
                }
            }

            // The handler is attached before updates start, so the first notification reaches
            // NewDataReceived. If either data characteristic is missing, the device is still added
            // to ConnectedDevices.
            if (characteristicFrom != null && characteristicTo != null)
            {
                characteristicFrom.ValueUpdated += CharacteristicFrom_ValueUpdated;
                await characteristicFrom.StartUpdatesAsync();
                await characteristicFrom.ReadAsync();
            }

            lock (ConnectedDevices)
                ConnectedDevices.Add(this);

            // Blocks the calling thread for one second before the task completes.
            Thread.Sleep(1000);
        }

        private void CharacteristicFrom_ValueUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {
            // Only values from characteristicFrom are appended, and the whole value goes to the
            // base receive buffer.
            if (e.Characteristic == this.characteristicFrom)
            {
                byte[] data = e.Characteristic.Value;
                this.NewDataReceived(data, data.Length);
            }
        }

        public override async Task CloseAsync()
        {
            // Disconnects through the shared adapter, then removes this instance. If the instance
            // is not in the list, the removal does nothing.
            await BLE.adapterBLE.DisconnectDeviceAsync(deviceBLE);
            lock (ConnectedDevices)
                ConnectedDevices.RemoveAll(dev => dev == this);
        }

        protected override async Task WriteDataAsync(byte[] data, int offset, int len)
        {
            while (len > 0)
            {
                // Each chunk holds at most 20 bytes. For example, 45 bytes go out as writes of 20,
                // 20 and 5, each awaited in order. A len of 0 sends nothing.
                int toWrite = Math.Min(len, 20); // MTU size in BLE is 20 bytes

                byte[] packet = new byte[toWrite];
                Buffer.BlockCopy(data, offset, packet, 0, toWrite);
                await characteristicTo.WriteAsync(packet);

                len -= toWrite;
                offset += toWrite;
            }
        }
    }
}
