/*
 * Runs both Bluetooth LE paths, WindowsBLE with DTWindowsBLEComm and BLE with DTBLEComm, against
 * peripherals placed in the static BlePeripheral.InRange list. Each test clears that list, adds
 * its own peripherals, and then scans or connects. Discovery, ordering by signal strength and the
 * connection lifecycle are observed through the static events of WindowsBLE and BLE. Handlers are
 * added before a scan starts and removed afterwards, because static events would otherwise carry
 * them into later tests. SybedorPay then runs over each transport, and PadLink.CompleteAsync waits
 * for its purchases.
 */
using System.Reflection;
using Sybedor;
using Sybedor.Communication;
using Stubs;
using WelroNor;
using Xunit;

public class WindowsBleTests
{
    /// <summary>
    /// Adds the peripheral under a lock on the shared InRange list itself, since discovery may read
    /// that list on another thread; nameLate goes straight into NameLate.
    /// </summary>
    static BlePeripheral InRange(string name, string address, int rssi, bool nameLate = false)
    {
        var peripheral = new BlePeripheral(name, address, rssi) { NameLate = nameLate };
        lock (BlePeripheral.InRange)
            BlePeripheral.InRange.Add(peripheral);
        return peripheral;
    }

    /// <summary>
    /// Subscribes before starting the scan so that no discovery is missed, and throws if count
    /// devices have not arrived within PadLink.Wait. The extra 200 ms lets any further discovery
    /// land in the list too, so a caller's assertions also catch devices that should not have been
    /// reported. The scan is left running.
    /// </summary>
    static async Task<List<DTBaseComm>> ScanAsync(int count)
    {
        var found = new List<DTBaseComm>();
        var enough = new TaskCompletionSource();
        WindowsBLE.OnDeviceDiscoveredEventHandler handler = device =>
        {
            // Discoveries may come from several threads, so the add and the count check share one
            // lock; TrySetResult ignores any signal after the first.
            lock (found)
            {
                found.Add(device);
                if (found.Count == count)
                    enough.TrySetResult();
            }
        };
        WindowsBLE.OnDeviceDiscovered += handler;
        WindowsBLE.StartScan();
        await enough.Task.WaitAsync(PadLink.Wait);
        await Task.Delay(200);
        WindowsBLE.OnDeviceDiscovered -= handler;
        return found;
    }

    [Fact]
    public async Task AScanReportsThePinPadsInRangeStrongestFirst()
    {
        BlePeripheral.InRange.Clear();
        // The scan waits for two devices, so only the two P names may be reported and the headset
        // must not be among them. The -40 pad's name is given late, yet it must still be reported
        // under that name.
        var weak = InRange("P0000000011", "0a:00:00:00:00:11", -70);
        InRange("P00000000012", "0a:00:00:00:00:12", -40, nameLate: true);
        InRange("Headset 11", "0a:00:00:00:00:13", -30);

        var found = await ScanAsync(2);
        // Order() sorts the titles so the test does not depend on which discovery came first.
        Assert.Equal(new[] { "P00000000012", "P0000000011" }, found.Select(d => d.Title).Order());
        Assert.All(found, d => Assert.IsType<DTWindowsBLEComm>(d));
        // The description is the peripheral's address in upper case.
        Assert.Contains(found, d => d.Description == "0A:00:00:00:00:11");

        // Keeps only this test's pads, because the device list is shared. The list comes strongest
        // first, so the -40 pad leads the -70 one.
        Func<string[]> ours = () => WindowsBLE.GetDevicesOfType(DeviceType.Pinpad).Select(d => d.Name).Where(n => n == "P0000000011" || n == "P00000000012").ToArray();
        Assert.Equal(new[] { "P00000000012", "P0000000011" }, ours());
        Assert.DoesNotContain(WindowsBLE.GetDevicesOfType(DeviceType.All), d => d.Name == "Headset 11");

        var updated = new TaskCompletionSource<BLEDiscoveredDevice>();
        WindowsBLE.OnDeviceRSSIUpdatedEventHandler handler = device => updated.TrySetResult(device);
        WindowsBLE.OnDeviceRSSIUpdated += handler;
        // Raising the weak pad to -20 must fire one RSSI update carrying its name, the new value
        // and the colon-separated hex address read as one number.
        weak.SetRssi(-20);
        var device = await updated.Task.WaitAsync(PadLink.Wait);
        WindowsBLE.OnDeviceRSSIUpdated -= handler;
        // An update without a signal strength leaves the last one.
        weak.SetRssi(null);
        WindowsBLE.StopScan();
        Assert.Equal(("P0000000011", -20, 0x0A0000000011UL), (device.Name, device.RSSI, device.Address));
        // At -20 the once weak pad now leads the -40 one, so the order has flipped.
        Assert.Equal(new[] { "P0000000011", "P00000000012" }, ours());
    }

    [Fact]
    public async Task SybedorPayOverWindowsBleByNameAddressAndBareName()
    {
        BlePeripheral.InRange.Clear();
        // Its service is the third that WindowsBLE lists for a PIN pad.
        var peripheral = InRange("P0000000021", "0a:00:00:00:00:21", -50);
        // One with neither power switch nor control connects as it is.
        var plain = InRange("P0000000022", "0a:00:00:00:00:22", -60);
        plain.Characteristics = new[] { BlePeripheral.FromPeripheral, BlePeripheral.ToPeripheral };
        await ScanAsync(2);
        BLEDiscoveredDevice discovered = WindowsBLE.GetDevicesOfType(DeviceType.Pinpad).Single(d => d.Name == "P0000000021");

        // The same pad is reached by three port forms: the name with a BLN: prefix, the COMAddress
        // the scan produced, and the bare name.
        foreach (string port in new[] { "BLN:P0000000021", discovered.COMAddress, "P0000000021" })
        {
            var comm = new DTWindowsBLEComm(port);
            var pay = new SybedorPay(comm);
            await pay.ConnectAsync();
            Assert.True(peripheral.Powered);
            Assert.Equal(peripheral.Pad.TerminalId, (await pay.GetPinPadInfoAsync()).TerminalID);
            Assert.Equal("OK", await comm.CmdExecuteCommand("PIN=0000000000000000", 1000));
            Assert.Equal("ERROR", await comm.CmdExecuteCommand("PIN=1234", 1000));
            // Only the bare-name pass runs a purchase and then drops the link from the peripheral
            // side. That drop must raise OnDeviceDisconected and leave IsConnected false, and
            // Disconnect is still called afterwards.
            if (port == "P0000000021")
            {
                Transaction purchase = await PadLink.CompleteAsync(pay, () => pay.StartPurchaseAsync("42.10"));
                Assert.Equal("42.10", purchase.GetAmount());
                Assert.Equal(TRANSACTION_RESULT.APPROVED, purchase.GetResult());

                var disconnected = new TaskCompletionSource();
                comm.OnDeviceDisconected += () => disconnected.TrySetResult();
                peripheral.Drop();
                await disconnected.Task.WaitAsync(PadLink.Wait);
                Assert.False(comm.IsConnected);
            }
            pay.Disconnect();
        }

        // The pad built with only the two data characteristics is reached by bare name after the
        // loop, and its serial number must come back.
        var plainPay = new SybedorPay(new DTWindowsBLEComm("P0000000022"));
        await plainPay.ConnectAsync();
        Assert.Equal(plain.Pad.SerialNumber, (await plainPay.GetPinPadInfoAsync()).SerialNumber);
        plainPay.Disconnect();
    }
}

public class PluginBleTests
{
    /// <summary>
    /// A service other than the listed pad service, so Heart 33 must not be reported even though it
    /// is paired.
    /// </summary>
    static readonly Guid OtherService = new Guid("0000180D-0000-1000-8000-00805F9B34FB");

    [Fact]
    public async Task AScanReportsPadsOfferingAListedServiceAndEndsOnStopOrTimeout()
    {
        BlePeripheral.InRange.Clear();
        BlePeripheral.InRange.Add(new BlePeripheral("P0000000031", "0a:00:00:00:00:31", -50) { Paired = true });
        BlePeripheral.InRange.Add(new BlePeripheral("P0000000032", "0a:00:00:00:00:32", -50));
        BlePeripheral.InRange.Add(new BlePeripheral("Heart 33", "0a:00:00:00:00:33", -50) { Services = new[] { OtherService }, Paired = true });
        // Discovery filters on the services BLE lists, so the pads' service must be among them.
        Assert.Contains(BlePeripheral.PinPadService, BLE.ServicesLists());

        var found = new List<string>();
        // A semaphore rather than a one-shot signal, since two scans finish in turn and each
        // Release must be taken by its own wait.
        var finished = new SemaphoreSlim(0);
        BLE.OnDeviceDiscoveredEventHandler discovered = device => { lock (found) found.Add(device.Title); };
        BLE.OnScanFinishedEventHandler scanFinished = () => finished.Release();
        BLE.OnDeviceDiscovered += discovered;
        BLE.OnScanFinished += scanFinished;
        try
        {
            BLE.StartScan();
            // Stopping must raise OnScanFinished. Both pads are reported whether paired or not,
            // and the other-service peripheral is not.
            await BLE.StopScanAsync();
            Assert.True(await finished.WaitAsync(PadLink.Wait));
            Assert.Equal(new[] { "P0000000031", "P0000000032" }, found.Order());

            // A 300 ms timeout on the shared adapter makes the second scan end by itself, with no
            // stop call.
            Plugin.BLE.CrossBluetoothLE.Current.Adapter.ScanTimeout = 300;
            BLE.StartScan();
            Assert.True(await finished.WaitAsync(PadLink.Wait));
        }
        finally
        {
            BLE.OnDeviceDiscovered -= discovered;
            BLE.OnScanFinished -= scanFinished;
        }

        // Only paired peripherals offering the listed service count as registered: 31 qualifies,
        // 32 is unpaired and 33 offers another service.
        DTBaseComm[] registered = BLE.GetRegisteredBLEDevices();
        Assert.Equal("P0000000031", Assert.Single(registered).Title);
        Assert.True(registered[0].Paired);
        Assert.Equal(DTBaseComm.CommPortType.BluetoothLowEnergy, registered[0].PortType);
    }

    [Fact]
    public async Task SybedorPayOverPluginBleConnectsCarriesAndCloses()
    {
        BlePeripheral.InRange.Clear();
        var peripheral = new BlePeripheral("P0000000041", "0a:00:00:00:00:41", -50) { Paired = true };
        BlePeripheral.InRange.Add(peripheral);
        var comm = (DTBLEComm)Assert.Single(BLE.GetRegisteredBLEDevices());
        // Reads the private static list of connected devices by reflection. This checks that
        // connecting adds the comm and that both Disconnect and a dropped link remove it.
        var connected = (List<DTBLEComm>)typeof(DTBLEComm).GetField("ConnectedDevices", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var pay = new SybedorPay(comm);

        await pay.ConnectAsync();
        Assert.True(peripheral.Powered);
        Assert.Contains(comm, connected);
        Assert.Equal(peripheral.Pad.ModelName, (await pay.GetPinPadInfoAsync()).ModelName);
        Transaction purchase = await PadLink.CompleteAsync(pay, () => pay.StartPurchaseAsync("99.99"));
        Assert.Equal("99.99", purchase.GetAmount());
        pay.Disconnect();
        Assert.False(peripheral.Connected);
        Assert.DoesNotContain(comm, connected);

        // The same comm must connect again after Disconnect, and this time the link is dropped
        // from the peripheral side.
        await pay.ConnectAsync();
        var lost = new TaskCompletionSource();
        comm.OnDeviceDisconected += () => lost.TrySetResult();
        peripheral.Drop();
        await lost.Task.WaitAsync(PadLink.Wait);
        Assert.DoesNotContain(comm, connected);
    }
}
