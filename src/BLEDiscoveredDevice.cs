/*
 * Holds the fields describing one discovered device and builds open strings from either its name
 * or its address.
 */
using System;

public class BLEDiscoveredDevice
{
    public String Id;
    public String AddressString;
    public ulong Address;
    public String Name;
    public DeviceType DeviceType;
    public int RSSI;
    public int LastDetectTime;
    public Guid ServiceGuid;


    
    // Open local device with name
    public string COMName
    {
        get
        {
            return "BLN:" + Name;
        }
    }

    // Open local device with address
    public string COMAddress
    {
        get
        {
            // X8 pads to at least eight uppercase hex digits, so address 0x1A2B gives
            // BLA:00001A2B.
            return "BLA:" + Address.ToString("X8");
        }
    }
};
