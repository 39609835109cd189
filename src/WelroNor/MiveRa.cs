using System.Buffers;


using System.Net.Sockets;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;


namespace WelroNor
{
    #region Class TRANSACTION_RECORD_TYPE

    /// <summary>
    /// Values are fixed integers, probably matched by the terminal protocol, so renumbering would
    /// change what is requested. The jump from 4 to 10 is deliberate.
    /// </summary>
    public enum TRANSACTION_RECORD_TYPE
    {
        FIRST_RECORD = 1,                // Prima inregistrare (cea mai veche)
        NEXT_RECORDS = 2,                // Tranzactii mai noi decat parametru citit de la ultima citire
        LAST_RECORDS = 3,                // Ultima inregistrare (cea mai noua)
        PREVIOUS_RECORDS = 4,            // Previous records (older)
        /// <summary>
        /// Value 10 stands apart from the 1–4 read modes.
        /// </summary>
        ALL_RECORDS_AS_EVENTS = 10,      // GetAllTransaction records as events to be processed in background
    }

    #endregion
    /// <summary>
    /// Numbering starts at 1, so a default zero value names no menu.
    /// </summary>
    public enum TerminalMenu
    {
        MENU_TYPE_TRADING = 1,
        MENU_TYPE_TRADING_REF = 2,
        MENU_TYPE_TRADING_CASHBACK = 3,
        MENU_TYPE_HOTEL_RENT_A_CAR = 4,
        MENU_TYPE_BAR_RESTAURANT = 5,
        MENU_TYPE_BANK_CHANGE = 6,
        MENU_TYPE_TEST = 7
    }
}
