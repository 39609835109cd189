/*
 * Provides a Bluetooth Low Energy transport on Windows for the DTBaseComm abstraction.
 * ConnectAsync turns the port name into a device name or hex address, then polls the
 * discovered-device table kept by WindowsBLE and hands each match to ConnectWithDevice.
 * ConnectWithDevice opens the GATT service, waits for the power state when the device reports one,
 * enables notifications, sends the unlock command over the control characteristic and hooks the
 * handlers. Notifications reach the base class through NewDataReceived, and outgoing bytes leave
 * through WriteDataAsync in 20-byte chunks. CloseAsync unhooks handlers and disposes the device;
 * it runs before each connect, after each failed attempt and on disconnect.
 */
using Plugin.BLE.Abstractions.Contracts;
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Sybedor.Communication;

public class DTWindowsBLEComm : DTBaseComm
{
    private BluetoothLEDevice device;
    private GattDeviceService service;
    private GattCharacteristic chaFromPeripheral;
    private GattCharacteristic chaToPeripheral;
    private GattCharacteristic chaCheckPower;
    private GattCharacteristic chaPowerOn;
    private GattCharacteristic chaControl;

    public string PortName = "";

    public DTWindowsBLEComm(string name)
    {
        PortName = name;
        Description = "";
        PortType = CommPortType.BluetoothLowEnergy;
    }
    public override async Task ConnectAsync()
    {
        ClearReceive();
        await CloseAsync();

        // One overall deadline of 50,000 ms covers the scan wait and every connection attempt.
        int endTime = Environment.TickCount + 50000;
        ulong address = 0;
        string name = null;

        // PortName is either "BLN:<name>", "BLA:<hex address>", or a bare name. A prefixed
        // value with any other prefix leaves both name and address unset, so nothing matches until
        // the timeout.
        string[] s = PortName.Split(':');
        if (s.Length > 1)
        {
            if (s[0].StartsWith("BLN")) name = s[1];
            // For example, "BLA:1A2B" gives address 0x1A2B; a part that is not hex throws
            // FormatException out of ConnectAsync before any polling.
            if (s[0].StartsWith("BLA")) address = ulong.Parse(s[1], System.Globalization.NumberStyles.HexNumber);
        }
        else
        {
            name = PortName;
        }
        WindowsBLE.StopScan();
        while (true)
        {
            if (Environment.TickCount > endTime)
            {
                throw new TimeoutException();
            }
            BLEDiscoveredDevice found = null;
            // The discovered-device dictionary is shared with the scanner, so it is read under the
            // scanner's lock.
            lock (WindowsBLE.mDiscoverLock)
            {
                // A device matches on address only when one was given (nonzero), or on name only
                // when one was set; the first match in dictionary order is used.
                found = WindowsBLE.mDiscoveredDevices.Values.FirstOrDefault(d => ((address != 0 && d.Address == address) || (name != null && d.Name == name)));
            }
            // A failed attempt cleans up and returns false after a 1 s pause, so the same device
            // is retried on later passes until the deadline.
            if (found != null && await ConnectWithDevice(found)) break;
            await Task.Delay(100); 
        }
        // IsConnected is set only after setup succeeds, so disconnect events raised during setup
        // are ignored by BluetoothLeDevice_ConnectionStatusChanged.
        IsConnected = true;
    }

    public override Task CloseAsync()
    {
        if (chaFromPeripheral != null)
        {
            chaFromPeripheral.ValueChanged -= ChaFromPeripheral_ValueChanged;
        }
        chaFromPeripheral = null;
        chaToPeripheral = null;
        service?.Dispose();
        service = null;
        if (device != null)
        {
            device.ConnectionStatusChanged -= BluetoothLeDevice_ConnectionStatusChanged;
        }
        device?.Dispose();
        device = null;
        IsConnected = false;
        return Task.CompletedTask;
    }

    void CustomPairing_PairingRequested(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
    {
        try
        {
            args.Accept(); 
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any exception in the sequence below is caught, so callers only see true or false; on failure
    /// every handle is released through CloseAsync.
    /// </summary>
    async Task<bool> ConnectWithDevice(BLEDiscoveredDevice found)
    {
        try
        {
            device = await BluetoothLEDevice.FromIdAsync(found.Id);
            if (device==null)
            {
                throw new Exception("Device null");
            }
            // Uncached makes Windows query the device itself instead of returning cached service
            // data.
            GattDeviceServicesResult gatt = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            if (gatt == null)
            {
                throw new Exception("Gatt null");
            }
            if (gatt.Status != GattCommunicationStatus.Success)
            {
                device.Dispose();
                device = null;
                throw new Exception("Gatt status");
            }

            // SERVICES_PINPAD is tried in order and the first UUID the device offers is used;
            // SingleOrDefault throws if two services share a UUID, which fails the attempt.
            foreach (Guid sAvailable in WindowsBLE.SERVICES_PINPAD)
            {
                service = gatt.Services.SingleOrDefault(s => (sAvailable == s.Uuid));
                if (service != null) break;
            }
            if (service == null)
            {
                throw new Exception("Connect to service failed");
            }

            GattCharacteristicsResult result = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
            var characteristics = result.Characteristics;
            chaCheckPower = characteristics.SingleOrDefault(c => c.Uuid == WindowsBLE.kCharacteristicCheckPowerUUID);
            chaPowerOn = characteristics.SingleOrDefault(c => c.Uuid == WindowsBLE.kCharacteristicPowerOnUUID);
            // The power check runs only when the device exposes that characteristic; without it
            // the code proceeds straight to the control setup.
            if (chaCheckPower != null)
            {
                bool weAttemptedToPowerOn = false;
                int time = Environment.TickCount+30000;
                while (true)
                {
                    var d = await chaCheckPower.ReadValueAsync();
                    string state = Encoding.ASCII.GetString(GetIBuffer(d.Value));
                    // The state arrives as ASCII text; "1" or "4" ends the wait, and any other
                    // value keeps polling every 100 ms for up to 30 s.
                    if (state == "1" || state == "4")
                    {
                        break;
                    }
                    // The power-on request, the device name as ASCII bytes, is written only once
                    // per attempt; later passes only re-read the state.
                    if (!weAttemptedToPowerOn)
                    {
                        weAttemptedToPowerOn = true;
                        byte[] bb = Encoding.ASCII.GetBytes(device.Name);
                        await chaPowerOn.WriteValueAsync(bb.AsBuffer());
                    }
                    if(Environment.TickCount > time)
                    {
                        throw new TimeoutException("Failed to connect to device!");
                    }
                    await Task.Delay(100);
                }
            }

            chaControl = characteristics.SingleOrDefault(c => c.Uuid == WindowsBLE.kCharacteristicControlUUID);
            // Notifications on the control characteristic must be enabled before CmdUnlockWithPin,
            // because its reply arrives only through ValueChanged.
            if (chaControl != null)
            {
                var r = await chaControl.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                if (r != GattCommunicationStatus.Success)
                {
                    throw new Exception("Failed setting notify");
                }
                if (!await CmdUnlockWithPin())
                {
                    throw new Exception("Failed unlocking BT module");
                }
            }

            // Single throws when the data characteristics are missing, which ends the attempt with
            // false.
            chaFromPeripheral = characteristics.Single(c => c.Uuid == WindowsBLE.kCharacteristicFromPeripheralUUID);
            var r2 = await chaFromPeripheral.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (r2 != GattCommunicationStatus.Success)
            {
                throw new Exception("Failed setting notify");
            }
            // The handler is attached only after notify is accepted, so every value it sees is a
            // real notification.
            chaFromPeripheral.ValueChanged += ChaFromPeripheral_ValueChanged;

            chaToPeripheral = characteristics.Single(c => c.Uuid == WindowsBLE.kCharacteristicToPeripheralUUID);
                            
            device.ConnectionStatusChanged += BluetoothLeDevice_ConnectionStatusChanged;

            await Task.Delay(2000);

            return true;
        }
        catch (Exception)
        {
            await CloseAsync();
            await Task.Delay(1000);
        }
        return false;
    }

    /// <summary>
    /// Writes an ASCII command to the control characteristic and returns the first notification
    /// that follows, polling every 10 ms; a timeout of zero or less throws at once after the write.
    /// The temporary handler is removed in finally even on timeout.
    /// </summary>
    public async Task<string> CmdExecuteCommand(string command,int responseTimeoutMS)
    {
        string response = null;
        TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> e = delegate (GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            response = GetIBufferAsString(args.CharacteristicValue);
        };

        chaControl.ValueChanged += e;
        try
        {
            await chaControl.WriteValueAsync(Encoding.ASCII.GetBytes(command).AsBuffer());
            if (responseTimeoutMS > 0)
            {
                int endTime = Environment.TickCount + responseTimeoutMS;
                while (response == null)
                {
                    if (Environment.TickCount > endTime)
                    {
                        throw new TimeoutException("Timeout waiting for control response");
                    }
                    await Task.Delay(10);
                }
                return response;
            }
            else
            {
                throw new TimeoutException("Timeout waiting for control response");
            }
        }
        finally
        {
            chaControl.ValueChanged -= e;
        }
    }
    public async Task<bool> CmdUnlockWithPin()
    {
        try
        {
            // Any reply within 1000 ms counts as success; the reply text is not checked.
            await CmdExecuteCommand("PIN=0000000000000000", 1000);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the whole buffer into a new array of exactly buf.Length bytes.
    /// </summary>
    private byte[] GetIBuffer(IBuffer buf)
    {
        var reader = DataReader.FromBuffer(buf);
        var data = new byte[buf.Length];
        reader.ReadBytes(data);
        return data;
    }
    private string GetIBufferAsString(IBuffer buf)
    {
        var reader = DataReader.FromBuffer(buf);
        var data = new byte[buf.Length];
        reader.ReadBytes(data);
        return Encoding.ASCII.GetString(data);
    }

    void ChaFromPeripheral_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        var data = GetIBuffer(args.CharacteristicValue);
        NewDataReceived(data, data.Length);
    }

    /// <summary>
    /// Reacts only while connected; CloseAsync clears IsConnected, so repeated disconnect events
    /// trigger DeviceDisconnected just once.
    /// </summary>
    async void BluetoothLeDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (IsConnected && sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            await CloseAsync();
            DeviceDisconnected();
        }
    }



    /// <summary>
    /// Splits the range into writes of at most 20 bytes; for example offset 0 and len 45 send 20,
    /// 20, then 5 bytes, in order.
    /// </summary>
    protected override async Task WriteDataAsync(byte[] data, int offset, int len)
    {
        const int WRITE_CHARACTERISTIC_MAX_LEN = 20;
        var end = offset + len;
        for (var i = offset; i < end;)
        {
            var remaining = Math.Min(WRITE_CHARACTERISTIC_MAX_LEN, end - i);
            var c = new byte[remaining];
            Array.Copy(data, i, c,0,remaining);

            GattCommunicationStatus result;
            try
            {
                // Writes go without response, so a Success status confirms only the local send.
                result = await chaToPeripheral.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(c), GattWriteOption.WriteWithoutResponse);
            }
            catch
            {
                // After an exception the thread is blocked for 10 ms and the chunk is retried
                // once; a second exception propagates to the caller.
                Thread.Sleep(10);
                result = await chaToPeripheral.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(c), GattWriteOption.WriteWithoutResponse);
            }
            if(result!= GattCommunicationStatus.Success)
            {
                // A non-success status stops the loop, so later chunks are not sent.
                throw new TimeoutException("Send error: "+result);
            }
            i += remaining;
        }
    }
}
