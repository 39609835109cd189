/*
 * Discovers Bluetooth LE devices through a single Windows DeviceWatcher and keeps a shared
 * registry of those it accepts. Watcher callbacks park nameless endpoints until an update supplies
 * a name, classify named ones, record rejects, and refresh signal strength for devices already
 * accepted. Every accepted device is stored in mDiscoveredDevices and announced through
 * OnDeviceDiscovered. GetDevicesOfType reads that registry. All watcher state is guarded by
 * mDiscoverLock, because the watcher raises its events on its own threads while callers may read
 * the registry at the same time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace Sybedor.Communication
{
    public static class WindowsBLE
    {
        internal static readonly Guid BTLE_PPAD_BP55_SERVICE = new Guid("D839FC3C-84DD-4C36-9126-187B07255111");
        internal static readonly Guid BTLE_PPAD_BP500V2_SERVICE = new Guid("D839FC3C-84DD-4C36-9126-187B07255115");
        internal static readonly Guid BTLE_PPAD_PINPAD_SERVICE = new Guid("D839FC3C-84DD-4C36-9126-187B07255125");
        internal static readonly Guid BTLE_PPAD_BLUELIGHT_SERVICE = new Guid("D839FC3C-84DD-4C36-9126-187B07255114");
        internal static readonly Guid BTLE_PPAD_SUMUPAIRLITE_SERVICE = new Guid("D839FC3C-84DD-4C36-9126-187B07255126");
        internal static readonly Guid BTLE_PPAD_SUMUPAIR_SERVICE = new Guid("D839FC3C-84DD-4C36-9126-187B07255127");
        internal static readonly Guid BTLE_PPAD_BP50_SERVICE = new Guid("D839FC3C-84DD-4C36-9126-187B07255103");
        /// <summary>
        /// Pinpad service ids, matched against a device's GATT service list in
        /// _DeviceDiscoveredWatcher; a device whose service appears here is classified as Pinpad.
        /// </summary>
        internal static readonly Guid[] SERVICES_PINPAD = new Guid[] { BTLE_PPAD_BP55_SERVICE, BTLE_PPAD_BP500V2_SERVICE, BTLE_PPAD_PINPAD_SERVICE, BTLE_PPAD_BLUELIGHT_SERVICE, BTLE_PPAD_SUMUPAIRLITE_SERVICE, BTLE_PPAD_SUMUPAIR_SERVICE, BTLE_PPAD_BP50_SERVICE };

        internal static readonly Guid BTLE_PRN_ZEBRA_SERVICE = new Guid("67390300-A0DF-44B7-905E-BD91F291F716");
        internal static readonly Guid BTLE_PRN_ESCPOS_SERVICE = new Guid("65311AB6-D92E-4CE5-A515-F9CD53167F18");
        internal static readonly Guid BTLE_PRN_DPP250_SERVICE = new Guid("d839fc3c-84dd-4c36-9126-187b07255202");
        internal static readonly Guid BTLE_PRN_JAPAN_SERVICE = new Guid("D839FC3C-84DD-4C36-9126-187B07255280");

        /// <summary>
        /// Service ids that classify a device as PrinterESCPos when no pinpad id matched the same
        /// service.
        /// </summary>
        internal static readonly Guid[] SERVICES_ESCPOS = new Guid[] { BTLE_PRN_ESCPOS_SERVICE, BTLE_PRN_DPP250_SERVICE, BTLE_PRN_JAPAN_SERVICE };

        internal static readonly Guid BTLE_LINEA_SERVICE = new Guid("227DAF10-3127-402A-9907-0485AF3468CE");
        internal static readonly Guid BTLE_LINEA_NEW_SERVICE = new Guid("D839FC3C-84DD-4C36-9126-187B07255401");
        /// <summary>
        /// Service ids that classify a device as Linea, the last set checked for each service.
        /// </summary>
        internal static readonly Guid[] SERVICES_LINEA = new Guid[] { BTLE_LINEA_SERVICE, BTLE_LINEA_NEW_SERVICE };

        /// <summary>
        /// Belongs to none of the matching sets, so _DeviceDiscoveredWatcher never classifies a
        /// device by it.
        /// </summary>
        internal static readonly Guid BTLE_BARCODE_SERVICE = new Guid("5CFE9B56-E3F4-4D2D-91DD-4A632923AD93");

        internal static readonly Guid BTLE_FISCALPRINTER_SERVICE = new Guid("81DED26E-CBE9-45AA-8F26-E4D192A04BA8");
        internal static readonly Guid BTLE_FISCALPRINTER_NEW_SERVICE = new Guid("D839FC3C-84DD-4C36-9126-187B07255301");
        /// <summary>
        /// Service ids that classify a device as PrinterFiscal, checked after the pinpad and
        /// ESC/POS sets.
        /// </summary>
        internal static readonly Guid[] SERVICES_FISCAL = new Guid[] { BTLE_FISCALPRINTER_SERVICE, BTLE_FISCALPRINTER_NEW_SERVICE };

        internal static readonly Guid kCharacteristicFromPeripheralUUID = new Guid("1F6B14C9-97FA-4F1E-AAA6-7E152FDD04F4");
        internal static readonly Guid kCharacteristicToPeripheralUUID = new Guid("B378DB85-4EC3-4DAA-828E-1B99607BD6A0");

        internal static readonly Guid kCharacteristicCheckPowerUUID = new Guid("22FFC547-1BEF-48E2-AA87-B87E23AC0BBD");
        internal static readonly Guid kCharacteristicPowerOnUUID = new Guid("F953144B-E33A-4079-B202-E3D7C1F3DBB0");
        internal static readonly Guid kCharacteristicControlUUID = new Guid("D353144B-E33A-4079-B202-E3D7C1F3DB45");

        /// <summary>
        /// Guards mDiscoveredDevices, mUnknownDevices and mRejectedDevices, which watcher callbacks
        /// and public readers touch from different threads.
        /// </summary>
        internal static object mDiscoverLock = new object();
        /// <summary>
        /// Accepted devices keyed by the watcher's device Id; an entry here stops Added and Updated
        /// from processing that Id again.
        /// </summary>
        internal static Dictionary<string, BLEDiscoveredDevice> mDiscoveredDevices = new Dictionary<string, BLEDiscoveredDevice>();

        static string aqsFilter = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")";
        static Windows.Devices.Enumeration.DeviceWatcher deviceWatcher;
        /// <summary>
        /// Endpoints the watcher reported with an empty name, held until an Updated event carries
        /// System.ItemNameDisplay so they can be classified then.
        /// </summary>
        private static Dictionary<string, DeviceInformation> mUnknownDevices = new Dictionary<string, DeviceInformation>();
        /// <summary>
        /// Ids that failed classification; Added and Updated skip them, so each is judged once per
        /// process.
        /// </summary>
        private static HashSet<string> mRejectedDevices = new HashSet<string>();

        public delegate void OnDeviceDiscoveredEventHandler(DTBaseComm device);
        /// <summary>
        /// Raised once per accepted device with a newly built DTWindowsBLEComm whose Title is the
        /// device name and whose Description is the upper-cased address.
        /// </summary>
        public static event OnDeviceDiscoveredEventHandler OnDeviceDiscovered;

        public delegate void OnDeviceRSSIUpdatedEventHandler(BLEDiscoveredDevice device);
        public static event OnDeviceRSSIUpdatedEventHandler OnDeviceRSSIUpdated;

        /// <summary>
        /// Builds the watcher once, requesting name, signal strength and address so the callbacks
        /// can read them from Properties; the handlers stay attached for the process lifetime.
        /// </summary>
        static WindowsBLE()
        {
            deviceWatcher = Windows.Devices.Enumeration.DeviceInformation.CreateWatcher(aqsFilter, new[] { "System.ItemNameDisplay", "System.Devices.Aep.SignalStrength", "System.Devices.Aep.DeviceAddress" }, Windows.Devices.Enumeration.DeviceInformationKind.AssociationEndpoint);
            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
            deviceWatcher.Stopped += DeviceWatcher_Stopped;
        }

        private static void DeviceWatcher_Stopped(DeviceWatcher sender, object args)
        {
        }

        /// <summary>
        /// Handles two kinds of update: a late name for a parked endpoint, or a new signal strength
        /// for an accepted device.
        /// </summary>
        private static void DeviceWatcher_Updated(Windows.Devices.Enumeration.DeviceWatcher sender, Windows.Devices.Enumeration.DeviceInformationUpdate args)
        {
            lock (mDiscoverLock)
            {
                if (args.Properties.ContainsKey("System.ItemNameDisplay"))
                {
                    // The name branch returns early, so any signal strength in the same update is
                    // not applied; DeviceDiscovered reads it from the merged DeviceInformation
                    // instead.
                    if (mUnknownDevices.ContainsKey(args.Id))
                    {
                        DeviceInformation device = mUnknownDevices[args.Id];
                        // Merges the update into the parked DeviceInformation so its Name and
                        // Properties are current before classification.
                        device.Update(args);
                        mUnknownDevices.Remove(args.Id);

                        if (!mRejectedDevices.Contains(args.Id) && !mDiscoveredDevices.ContainsKey(args.Id))
                        {
                            DeviceDiscovered(device);
                        }
                        return;
                    }
                }
                if (args.Properties.ContainsKey("System.Devices.Aep.SignalStrength"))
                {
                    if (mDiscoveredDevices.ContainsKey(args.Id))
                    {
                        BLEDiscoveredDevice device = mDiscoveredDevices[args.Id];
                        // The watcher reports signal strength as a boxed integer, or null when it
                        // has none, which leaves RSSI as it was.
                        if (device != null && args.Properties["System.Devices.Aep.SignalStrength"] != null)
                        {
                            device.RSSI = (int)args.Properties["System.Devices.Aep.SignalStrength"];
                            // Raised inside the lock, so handlers run while mDiscoverLock is held.
                            OnDeviceRSSIUpdated?.Invoke(device);

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Named endpoints go straight to classification unless already rejected or accepted;
        /// nameless ones wait in mUnknownDevices.
        /// </summary>
        private static void DeviceWatcher_Added(Windows.Devices.Enumeration.DeviceWatcher sender, Windows.Devices.Enumeration.DeviceInformation args)
        {
            if (string.IsNullOrEmpty(args.Name))
            {
                lock (mDiscoverLock)
                {
                    // The watcher can report the same Id more than once; the check keeps
                    // Dictionary.Add from throwing on a duplicate.
                    if (!mUnknownDevices.ContainsKey(args.Id))
                    {
                        mUnknownDevices.Add(args.Id, args);
                    }
                }
            }
            else
            {
                lock (mDiscoverLock)
                {
                    if (mRejectedDevices.Contains(args.Id) || mDiscoveredDevices.ContainsKey(args.Id))
                        return;
                }

                // Called outside this lock; DeviceDiscovered takes mDiscoverLock itself before
                // touching shared state.
                DeviceDiscovered(args);
            }
        }

        /// <summary>
        /// Classifies by name alone: a name starting with "P", ending in a digit and 11 or 12
        /// characters long is a Pinpad. For example "P1234567890" (11 characters) is accepted,
        /// while "P12345" (6 characters) or "P123456789X" is rejected.
        /// </summary>
        private static void DeviceDiscovered(Windows.Devices.Enumeration.DeviceInformation args)
        {
            DeviceType type = DeviceType.All;

            if (args.Name.StartsWith("P") && char.IsDigit(args.Name.Last()))
            {
                if (args.Name.Length == 11 || args.Name.Length == 12)
                {
                    type = DeviceType.Pinpad;
                }
            }
            lock (mDiscoverLock)
            {
                // A device that fails the name check is remembered as rejected and never
                // re-examined by Added or Updated.
                if (type == DeviceType.All)
                {
                    mRejectedDevices.Add(args.Id);
                    return;
                }

                BLEDiscoveredDevice device = new BLEDiscoveredDevice();
                device.Id = args.Id;
                // The address arrives as colon-separated hex such as "AA:BB:CC:DD:EE:FF";
                // stripping the colons gives "AABBCCDDEEFF", parsed base 16 into 0xAABBCCDDEEFF. A
                // string that is not valid hex makes Convert.ToUInt64 throw FormatException.
                device.AddressString = args.Properties["System.Devices.Aep.DeviceAddress"].ToString();
                device.Address = Convert.ToUInt64(device.AddressString.Replace(":", ""), 16);
                device.Name = args.Name;
                device.DeviceType = type;
                if (args.Properties.ContainsKey("System.Devices.Aep.SignalStrength"))
                {
                    if (args.Properties["System.Devices.Aep.SignalStrength"] != null)
                    {
                        device.RSSI = (int)args.Properties["System.Devices.Aep.SignalStrength"];
                    }
                }
                // The indexer overwrites instead of throwing if the Id is already present.
                mDiscoveredDevices[device.Id] = device;

                // Raised while mDiscoverLock is held, so a handler that blocks also blocks watcher
                // callbacks and GetDevicesOfType.
                OnDeviceDiscovered?.Invoke(new DTWindowsBLEComm(device.Name) { Title = device.Name, Description = device.AddressString.ToUpper() });
            }
        }

        /// <summary>
        /// Starts the watcher only from Created, EnumerationCompleted or Stopped; in any other
        /// status, Aborted included, the call does nothing.
        /// </summary>
        public static void StartScan()
        {
            if (deviceWatcher.Status == Windows.Devices.Enumeration.DeviceWatcherStatus.Created ||
                deviceWatcher.Status == Windows.Devices.Enumeration.DeviceWatcherStatus.EnumerationCompleted ||
                deviceWatcher.Status == Windows.Devices.Enumeration.DeviceWatcherStatus.Stopped)
            {
                deviceWatcher.Start();
            }
        }

        /// <summary>
        /// Ties the end of the initial enumeration to StopScan.
        /// </summary>
        private static void DeviceWatcher_EnumerationCompleted(Windows.Devices.Enumeration.DeviceWatcher sender, object args)
        {
            StopScan();
        }

        /// <summary>
        /// Stops only a watcher whose status is Started; in any other status the call does nothing.
        /// </summary>
        public static void StopScan()
        {
            if (deviceWatcher.Status == Windows.Devices.Enumeration.DeviceWatcherStatus.Started)
            {
                deviceWatcher.Stop();
            }
        }

        private static void CleanOldDevices()
        {
        }

        /// <summary>
        /// Returns a snapshot array sorted by RSSI from strongest to weakest; DeviceType.All
        /// matches every device. For example RSSI values -70, -40, -55 come back as -40, -55, -70.
        /// </summary>
        public static BLEDiscoveredDevice[] GetDevicesOfType(DeviceType type)
        {
            // Under mDiscoverLock, as the watcher's writers are.
            lock (mDiscoverLock)
            {
                List<BLEDiscoveredDevice> arr = new List<BLEDiscoveredDevice>(mDiscoveredDevices.Values.Where(d => d.DeviceType == type || type == DeviceType.All));
                // Negating CompareTo reverses the order, so higher (less negative) RSSI values
                // come first.
                arr.Sort((a, b) => a.RSSI.CompareTo(b.RSSI) * (-1));
                return arr.ToArray();
            }
        }

        /// <summary>
        /// Classifies a device by its advertised GATT services rather than its name: it connects by
        /// Id, copies the service UUIDs, releases the connection, then matches the list against the
        /// service sets.
        /// </summary>
        private static async Task _DeviceDiscoveredWatcher(DeviceInformation eventArgs)
        {
            DeviceType type = DeviceType.All;

            Guid selectedServiceGuid = Guid.Empty;

            bool matched = false;
            BluetoothLEDevice blue = await BluetoothLEDevice.FromIdAsync(eventArgs.Id);
            if (blue == null)
            {
                // A null device or GATT result ends the call with an exception, and nothing is
                // recorded for the device.
                throw new Exception("Device null");
            }

            var gattResult = await blue.GetGattServicesAsync();

            if (gattResult == null)
            {
                blue.Dispose();
                throw new Exception("Gatt null");
            }

            List<Guid> serviceUuids = new List<Guid>();

            foreach (var gattService in gattResult.Services)
            {
                serviceUuids.Add(gattService.Uuid);
            }

            // The UUIDs were already copied, so the device is disposed before matching and no
            // connection is held while the lock is taken below.
            if (blue != null)
                blue.Dispose();
            blue = null;

            // The first service in the device's list that belongs to any set decides the type;
            // within one service the pinpad set wins over ESC/POS, fiscal and Linea, in that
            // order.
            foreach (var service in serviceUuids)
            {
                if (SERVICES_PINPAD.Any((s) => s==service))
                {
                    type = DeviceType.Pinpad;
                    selectedServiceGuid = service;
                    matched = true;
                }
                else
                if(SERVICES_ESCPOS.Any((s) => s == service))
                {
                    type = DeviceType.PrinterESCPos;
                    selectedServiceGuid = service;
                    matched = true;
                }
                else
                if (SERVICES_FISCAL.Any((s) => s == service))
                {
                    type = DeviceType.PrinterFiscal;
                    selectedServiceGuid = service;
                    matched = true;
                }
                else
                if (SERVICES_LINEA.Any((s) => s == service))
                {
                    type = DeviceType.Linea;
                    selectedServiceGuid = service;
                    matched = true;
                }

                if (matched)
                    break;
            }

            // A device with no matching service is neither stored nor added to mRejectedDevices.
            if (type != DeviceType.All)
            {
                lock (mDiscoverLock)
                {
                    BLEDiscoveredDevice device = new BLEDiscoveredDevice();
                    device.Id = eventArgs.Id;
                    // Unlike DeviceDiscovered, this path leaves Address unset and stores
                    // ServiceGuid, the matched service id.
                    device.AddressString = eventArgs.Properties["System.Devices.Aep.DeviceAddress"].ToString();
                    device.Name = eventArgs.Name;
                    device.DeviceType = type;
                    if (eventArgs.Properties.ContainsKey("System.Devices.Aep.SignalStrength"))
                    {
                        device.RSSI = (int)eventArgs.Properties["System.Devices.Aep.SignalStrength"];
                    }
                    device.ServiceGuid = selectedServiceGuid;
                    mDiscoveredDevices[device.Id] = device;

                    OnDeviceDiscovered?.Invoke(new DTWindowsBLEComm(device.Name) { Title = device.Name, Description = device.AddressString.ToUpper() });
                }
            }
        }
    }
}
