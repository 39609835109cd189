/*
 * Plain data holders for pin pad details and status; only ModelName and SerialNumber start as
 * empty strings, and the other fields start null or false.
 */
using Sybedor;
using Sybedor.Communication;

namespace WelroNor
{
    public class PinPadInfo
    {
        public string ModelName = "";
        public string SerialNumber = "";
        public string FirmwareVersion;
        public string TerminalID;

        public TerminalMenu Menu;
    }

    public class PinPadStatus
    {
        public Reversal Rvrsl;
        public bool EndOfDayRequired;
        public bool TMSUpdateRequired;
    }
}
