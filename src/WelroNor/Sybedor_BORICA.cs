using Sybedor;
using Sybedor.Communication;
using System;

/// <summary>
/// Implicit values follow declaration order from 0, so inserting a member renumbers the ones after
/// it.
/// </summary>
public enum DeviceType
{
    All = 0,
    Pinpad,
    Linea,
    PrinterESCPos,
    PrinterFiscal
}

namespace WelroNor
{
    /// <summary>
    /// Values are the device's status codes; gaps are intentional. NONE (-1) lies outside the
    /// device range.
    /// </summary>
    public enum EMVUIStatusMessage
    {
        NONE = -1,
        PAY_CL_UI_NOT_WORKING = 0x00,
        PAY_CL_UI_APPROVED = 0x03,
        PAY_CL_UI_DECLINED = 0x07,
        PAY_CL_UI_ENTER_PIN = 0x09,
        PAY_CL_UI_ERROR_PROCESSING = 0x0F,
        REMOVE_CARD = 0x10,
        PAY_CL_UI_TRY_AGAIN = 0x13,
        PAY_CL_UI_IDLE = 0x14,
        PRESENT_CARD = 0x15,
        PROCESSING = 0x16,
        CARD_OK_REMOVE_CARD = 0x17,
        TRY_OTHER_INTERFACE = 0x18,
        PAY_CL_UI_CARD_COLLISION = 0x19,
        PAY_CL_UI_SIGN_APPROVED = 0x1A,
        ONLINE_AUTHORIZATION = 0x1B,
        TRY_OTHER_CARD = 0x1C,
        INSERT_CARD = 0x1D,
        PAY_CL_UI_CLEAR_DISPLAY = 0x1E,
        SEE_PHONE = 0x20,
        PRESENT_CARD_AGAIN = 0x21,
        PAY_CL_UI_CARD_REMOVED = 0x22,
        PAY_CL_UI_ENTER_PIN_SUCCESS = 0x23,
        PAY_CL_UI_ENTER_PIN_BYPASS = 0x24,
        PAY_CL_UI_PARTIAL_APPROVAL = 0x25,

        USE_CHIP_READER = 0xF0,
        TRY_ANOTHER_CARD = 0xF1,
        PAY_CL_UI_NA = 0xFF,

        //API 2 60
        START_SELECTING_CHIP_APP = 0xF2, //	=242,	//0xf2	Starting Chip application selection
        START_ENTERING_PIN = 0xF3, //	=243,	//0xf3	Starting pin entering
        WRONG_PIN_ENTER_IT_AGAIN = 0xF4, //	=244,	//0xf4	Command failed because wrong PIN. You need enter PIN again
        ENTER_PIN_LAST_TRY = 0xF5, //	=245,	//0xf5	Command failed. None tryes for entering PIN
        PIN_OK = 0xf6, //	=246,	//0xf6	Command completed successfully
        /// <summary>
        /// With no explicit value, this is PIN_OK + 1, i.e. 0xF7 (247), as its comment states.
        /// </summary>
        PAY_CL_UI_VENDING_VOID_AUTH, // = 247          ///> Vending void authorization processing complete - contactless
    };

    /// <summary>
    /// Tags are EMV-style tag numbers stored as integers. One- and two-byte tags share the same
    /// space as three-byte ones like 0xDF8004.
    /// </summary>
    public enum BORICA_TAGS
    {
        /// <summary>
        /// Comments give field format and maximum length: AN..64 means alphanumeric, up to 64
        /// characters.
        /// </summary>
        TAG_DF05_TRANSACTION_RESULT = 0xDF05,   // AN..64 Transaction Result
        TAG_DF06_TRANSACTION_ERROR_CODE = 0xDF06,   // AN..255 Transaction Error Code
        TAG_DF30_TERMINAL_MERCHANT_CITY_BG = 0xDF30,	// AN..24
        TAG_DF2F_TERMINAL_MERCHANT_ADDRESS_BG = 0xDF2F,	// ANS..48
        TAG_DF29_TERMINAL_MERCHANT_POST_CODE = 0xDF29,	// N4
        TAG_DF2E_TERMINAL_MERCHANT_TITLE_BG = 0xDF2E,	// ANS..32
        TAG_DF31_TERMINAL_MERCHANT_NAME_BG = 0xDF31,   // ANS..24
        TAG_DF28_TERMINAL_MERCHANT_PHONE = 0xDF28,	// AS7
        TAG_9F1C_TERMINAL_ID = 0x9F1C,	// AN8
        TAG_DF00_CARD_SCHEME = 0xDF00,	// AN..1
        TAG_DF0A_MASKED_PAN = 0xDF0A,	// N..19
        TAG_5F20_CARDHOLDER_NAME = 0x5F20,	// AN..26
        TAG_DF25_PAYMENT_INTERFACE = 0xDF25,	// N1
        TAG_DF60_CL_CARD_SCHEME = 0xDF60,	// N1
        TAG_DF10_TRANSACTION_TYPE = 0xDF10,	// AN1
        TAG_81_AMOUNT_AUTHORISED = 0x81,	// B..4
        TAG_DF04_SECONDARY_AMOUNT = 0xDF04,	// B..4
        TAG_DF23_CVM_SIGNATURE = 0xDF23,	// N1
        TAG_9F41_TRANSACTION_SEQUENCE_COUNTER = 0x9F41,	// AN..8
        TAG_DF07_HOST_REFERENCE_NUMBER = 0xDF07,	// AN1
        TAG_DF08_HOST_AUTHORIZATION_CODE = 0xDF08,	// AN1
        TAG_DF09_HOST_ERROR_CODE = 0xDF09,	// AN1
        TAG_DF61_TRANSACTION_BATCH_NUMBER = 0xDF61,	// AN..6
        TAG_9F16_TERMINAL_MERCHANT_ID = 0x9F16,	// AN..15
        TAG_DF62_INTERFACE_IDENTIFIER = 0xDF62,
        TAG_9F06_APPLICATION_IDENTIFIER = 0x9F06,
        TAG_9F26_APPLICATION_CRYPTOGRAM = 0x9F26,
        TAG_9A_TRANSACTION_DATE = 0x9A,
        TAG_9F21_TRANSACTION_TIME = 0x9F21,
        TAG_ISSUER_ID = 0xDF79,
        TAG_TO_TYPE = 0xDF12,
        TAG_DF27_TERMINAL_CURRENCY_NAME = 0xDF27,
        TAG_9F04_AMOUNT_OTHER = 0x9F04,
        TAG_DF01_TRANSACTION_REFERENCE_NUMBER = 0xDF01,
        TAG_DF02_TRANSACTION_AUTHORIZATION_CODE = 0xDF02,
        TAG_DF63_SERVICE = 0xDF63,
        TAG_DF03_TRANSACTION_REFERENCE = 0xDF03,
        TAG_DF19_TERMINAL_SECONDARY_CURRENCY_NAME = 0xDF19,
        TAG_84_DEDICATED_FILENAME_BCARD = 0x84,
        TAG_DF7D_CID1_BCARD = 0xDF7D,
        TAG_DF7E_CID2_BCARD = 0xDF7E,
        TAG_MAX_CASHBACK_AMOUNT = 0xDF8004,	// for ARC
        TAG_CASHBACK_CURRENCY = 0xDF8005,	// ISO code of cashback currency
        TAG_DF7F_PIN_ENTERED = 0xDF7F,
        TAG_DF2A_TERMINAL_MERCHANT_TITLE_EN = 0xDF2A,
        TAG_DF2B_TERMINAL_MERCHANT_ADDRESS_EN = 0xDF2B,
        TAG_DF2C_TERMINAL_MERCHANT_CITY_EN = 0xDF2C,
        TAG_DF2D_TERMINAL_MERCHANT_NAME_EN = 0xDF2D
    };

    /// <summary>
    /// Values are the transaction type codes exchanged with the device; numbering has gaps, and
    /// UNKNOWN (-1) is never a device value.
    /// </summary>
    public enum BORICA_TRANSACTION_TYPE
    {
        PURCHASE = 1,       // 0x01
        PURCHASE_CASHBACK = 2, // 0x02
        PURCHASE_REFERENCE = 3, // 0x03
        AUTHORIZATION = 5, // 0x05
        PURCHASE_CODE = 6, // 0x06
        VOID_PURCHASE = 7, // 0x07
        VOID_AUTHORIZATION = 9, // 0x09
        END_OF_DAY = 10, // 0x0A - 10
        TEST_CONNECTION = 14, // 0x0E - 14
        TERMINAL_UPDATE = 15, // 0x0F - 15
        REFUND = 16, // 0x10

        UNKNOWN = -1,
    }
}

namespace Sybedor
{
    /// <summary>
    /// Members are implicitly numbered from 0 in this order, so adding one anywhere but the end
    /// shifts the numbers of all later entries.
    /// </summary>
    public enum UI
    {
        Title = 0,
        Amount,
        Cash,
        Withdraw,
        Service,
        Code,
        Reference,
        EnterPIN,
        SetPINDescription,
        EnterPINDescription,
        DeletePINDescription,
        EnterAmount,
        EnterCash,
        EnterService,
        EnterReference,
        EnterCode,
        ErrorOperationFailed,
        Success,
        Error,
        InvalidArgument,
        TransactionComplete,
        TransactionFailed,
        Language,
        LoyaltyBalance,
        ReportLoyaltyBalance,
        ReportDailyTransactions,
        ReportDailyReport,
        ReportDailyReportExtended,
        ReportDailyClosure,
        TransactionPurchase,
        TransactionPurchaseCashback,
        TransactionPurchaseReference,
        TransactionCashAdvance,
        TransactionAuthorization,
        TransactionPurchaseCode,
        TransactionVoidPurchase,
        TransactionVoidCashAdvance,
        TransactionVoidAuthorization,
        TransactionEndOfDay,
        TransactionLoyaltyBalance,
        TransactionLoyaltySpend,
        TransactionVoidLoyaltySpend,
        TransactionTestConnection,
        TransactionTerminalUpdate,
        TransactionUnknown,
        ReceiptBorica,
        ReceiptAmount,
        ReceiptPoints,
        ReceiptTerminal,
        ReceiptCard,
        ReceiptVoid,
        ReceiptLoyalty,
        ReceiptSignatureLine0,
        ReceiptSignatureLine1,
        ReceiptSignatureLine2,
        ReceiptSignatureLine3,
        ReceiptDailyReportAmounts1,
        ReceiptDailyReportAmounts2,
        ReceiptDailyReportPurchase,
        ReceiptDailyReportVoid,
        ReceiptDailyReportWithdraw,
        ReceiptDailyReportPurchaseWithdraw,
        ReceiptDailyReportBalance,
        ReceiptFooterLine1,
        ReceiptFooterLine2,
        ReceiptFooterLine3,
        TransactionApproved,
        TransactionRejected,
        TransactionError,
        TransactionErrorMessage,
        ErrorNoPrinter,
        Progress,
        PrintReceipt,
        TransactionView,
        SettingsLanguage,
        PinCode,
        PrintHanged,
        YesMessage,
        NoMessage,
        WarningMessage,
        PinNotRequired,
        Total,
        File,
        Bulgaria,
        MoneyWithCard,
        CardMoneyRejected,
        BankIssuer,
        ReportExtended, //0x01 0x3c (60)
    }

    /// <summary>
    /// Letter suffixes R and C appear to match single-letter markers, so keep values 1 and 2 paired
    /// with them.
    /// </summary>
    public enum Reversal
    {
        NoReversal = 0,
        Reversal_R = 1,
        HangTransaction_C = 2
    }

    /// <summary>
    /// Numeric values must match the codes reported for a transaction outcome, so do not reorder
    /// them.
    /// </summary>
    public enum TRANSACTION_RESULT
    {
        APPROVED = 0,
        DECLINED = 1,
        ERROR = 2,
        TRY_OTHER_IF = 3,
        TRY_AGAIN = 4
    };

    /// <summary>
    /// Chip and contactless error codes in the 0x8000 and 0x9000 ranges. The name contains a
    /// non-Latin letter, so it is not the same identifier as PPErrors.
    /// </summary>
    public enum PЕErrors
    {
        PAY_CHIP_ERR_NO_COMMON_APPLICATION = 0x8003, /// Неуспешна комуникация с картата (лоша карта)
        PAY_CHIP_ERR_BLOCKED_APPLICATION = 0x800C, /// Блокирано EMV приложение – Execution of an issuer script command that caused accessing to a blocked application.
        PAY_CHIP_ERR_FAILURE = 0x8032, /// Unknown EMV error
        PAY_CHIP_ERR_NO_DATA_FOUND = 0x8033, /// Няма въведена парола за вадене на карта от PinPad с T-inject
        PAY_CHIP_ERR_SYSTEM_ERROR = 0x8034, ///Системна грешка
        PAY_CHIP_ERR_DATA_FORMAT_ERROR = 0x8035, ///Грешен формат на ATR или препинания по време на комуникация с карта
        PAY_CHIP_ERR_INVALID_ATR = 0x8036, /// Неуспеша комуникация с картата при връщане на ATR
        PAY_CHIP_ERR_ABORT_TRANSACTION = 0x8037, ///Грешка при комуникация с карта (картата е необходимо да бъде извадена)
        PAY_CHIP_ERR_APPLICATION_NOT_FOUND = 0x8038, ///Карта с EMV приложение, но без fci данни. Неуспешна комуникация с карта
        PAY_CHIP_ERR_INVALID_APPLICATION = 0x8039, ///Няма избрано EMB приложение
        PAY_CHIP_ERR_ERROR_IN_APPLICATION = 0x803A, ///Потребителят откое достъпа до EMV приложението. Картата трябва да се изважда и отново да се вкарва.
        PAY_CHIP_ERR_CARD_BLOCKED = 0x803B, ///карта блокирана от ПИН на карта 
        PAY_CHIP_ERR_NO_SCRIPT_LOADED = 0x803C, ///Unknown EMV error
        PAY_CHIP_ERR_TAG_NOT_FOUND = 0x803D, /// Необходимо поле от картата липсва. Потребителят трябва да вади и въвежда карта отново.
        PAY_CHIP_ERR_INVALID_TAG = 0x803E, /// Грешно поле от картата. Картата се изважда и отново потребителят въвежда картата
        PAY_CHIP_ERR_INVALID_LENGTH = 0x803F, /// Грешна дължина на поле от картата. Картата се изважда и отново потребителят въвежда картата.
        PAY_CHIP_ERR_INVALID_HASH = 0x8040, /// Карта с EMB приложение с грешен HASH. Карта може да не се обработва и EMV транзакция с нея да не се осъществи. Може да се приеме като чипове карта. Необходимо е да се приложи MSR flow. Възможно е да са въведени от клавиатурата “0000” за да се приложи MSR flow.
        PAY_CHIP_ERR_INVALID_KEY = 0x8041, ///Невалиден ключ за транзакцията
        PAY_CHIP_ERR_NO_MORE_KEYS = 0x8042, ///Няма повече ключове за транзакцията
        PAY_CHIP_ERR_EMV_ERROR_AC_PROCESS = 0x8043, /// 	Payment System available for EMV, but assets are blocked by ASR (access control file). Could not find other public key CA. Most likely the payment system used does not match the ASM.
        PAY_CHIP_ERR_EMV_ERROR_AC_DENIED = 0x8044, ///Карта с EMV приложение и попълнени fci данни. Грешен ATR. Транзакцията приключва как чип транзакция и за да продължи е необходимо да се въведат “0000” от клавиатурата. Препоръчително е ATR да се покаже на екрана. 
        PAY_CHIP_ERR_NO_CURRENT_METHOD = 0x8045, ///ЕМВ Ядрата са в състояние „Offline Approval”
        PAY_CHIP_ERR_RESULT_ALREADY_LOADED = 0x8046, ///Reserved
        PAY_CL_ERR_INVALID_IAD = 0x9001, ///Reserved
    };

    #region COMMANDS

    /// <summary>
    /// Scheme numbers start at 1; there is no zero or unknown member, so an unmapped device value
    /// will not match any name.
    /// </summary>
    public enum CARD_SCHEME
    {
        BOR_ISS_ID_BORICA = 1,
        BOR_ISS_ID_VISA = 2,
        BOR_ISS_ID_MASTERCARD = 3,
        BOR_ISS_ID_MAESTRO = 4,
        BOR_ISS_ID_AMEX = 5,
        BOR_ISS_ID_DINERS_CLUB = 6,
        BOR_ISS_ID_JCB = 7,
        BOR_ISS_ID_AMEX_PIN = 8,
        BOR_ISS_ID_BCARD = 9
    }
    /// <summary>
    /// Contactless scheme numbers differ from CARD_SCHEME for the same brand, e.g. VISA is 3 here
    /// but 2 there.
    /// </summary>
    public enum CONTACTLESS_CARD_SCHEME
    {
        CONTACTLESS_CARD_SCHEME_UNKNOWN = -1,
        CONTACTLESS_CARD_SCHEME_VISA_ASIA_PACIFIC = 1,
        CONTACTLESS_CARD_SCHEME_MASTERCARD_PAYPASS = 2,
        CONTACTLESS_CARD_SCHEME_VISA = 3,
        CONTACTLESS_CARD_SCHEME_AMEX = 4,
        CONTACTLESS_CARD_SCHEME_JCB = 5,
        CONTACTLESS_CARD_SCHEME_DISCOVER = 6,
        CONTACTLESS_CARD_SCHEME_BCARD = 10
    }

    /// <summary>
    /// CHIP is 0, so a default-initialized value reads as chip, not unknown.
    /// </summary>
    public enum PAYMENT_INTERFACE
    {
        PAYMENT_INTERFACE_UNKNOWN = -1,
        PAYMENT_INTERFACE_CHIP = 0,
        PAYMENT_INTERFACE_CONTACTLESS = 1,
        PAYMENT_INTERFACE_MAGNETIC_STRIPE = 2,
        PAYMENT_INTERFACE_MANUAL_ENTRY = 3
    }

    /// <summary>
    /// DT_PPAD_EGENERAL is pinned to 1, so the members after it count up 2, 3, … and not from
    /// DT_PPAD_EBASE. Inserting a member shifts every later code, including DT_PPAD_EDEVICE_BUSY,
    /// which the retry loop depends on.
    /// </summary>
    public enum PPErrors
    {
        DT_ENONE = 0,
        DT_EGENERAL = 1,

        /// <summary>
        /// Declared for reference. Its value is not the base of the members that follow.
        /// </summary>
        DT_PPAD_EBASE = -16500,
        DT_PPAD_EGENERAL = DT_EGENERAL,	//Could not execute command
        DT_PPAD_EINVALID_COMMAND ,	//Invalid command
        DT_PPAD_EINVALID_PARAMETER,//	Invalid parameter
        DT_PPAD_EINVALID_ADDRESS ,	//Invalid address
        DT_PPAD_EINVALID_VALUE,//	Invalid value
        DT_PPAD_EINVALID_LENGTH,//	Invalid length
        DT_PPAD_ENO_PERMISSION,//	No permission to execute command
        DT_PPAD_ENO_DATA, //No data
        DT_PPAD_ETIMEOUT,//	Time out
        DT_PPAD_EINVALID_KEY_NUMBER,//	Invalid key number
        DT_PPAD_EINVALID_KEY_ATTRIBUTES,//	Invalid key type
        DT_PPAD_EINVALID_DEVICE,//	Invalid device
        DT_PPAD_ENOT_SUPPORTED,//	Unknown command
        DT_PPAD_EPIN_LIMIT_EXCEEDED,//	PIN limit exceeded
        DT_PPAD_EFLASH,//	Memory error
        DT_PPAD_EHARDWARE,//	Hardware error
        DT_PPAD_EINVALID_CRC,//	Parameter load error
        DT_PPAD_ECANCELLED,//	Canceled
        DT_PPAD_EINVALID_SIGNATURE,//	Invalid signature
        DT_PPAD_EINVALID_HEADER,//	Invalid header
        DT_PPAD_EINVALID_PASSWORD,//	Invalid password
        DT_PPAD_EINVALID_KEY_FORMAT,//	Invalid key format
        DT_PPAD_ESCR,//	Invalid card
        DT_PPAD_EHAL,//	HAL exception
        DT_PPAD_EINVALID_KEY,//	Invalid master key reference
        DT_PPAD_EINVALID_PIN,//	Invalid PIN
        DT_PPAD_EINVALID_REMAINDER,//	Invalid remainder (of build key injection)
        DT_PPAD_ENOT_INITIALIZED,//	Not initialized
        DT_PPAD_ELIMIT_REACHED,//	Keys ware already leaded
        DT_PPAD_EINVALID_SEQUENCE,//	Invalid sequence
        DT_PPAD_ENOT_PERMITTED,//	Port is closed
        DT_PPAD_ENO_TMK,//	No TMK loaded
        DT_PPAD_EWRONG_KEY,//	Wrong key
        DT_PPAD_EDUPLICATE_KEY,//	Duplicate key
        DT_PPAD_EGENERAL_KEYBOARD,//	Keyboard general error
        DT_PPAD_ENO_CALIBRATED_KEYBOARD,//	Keyboard not calibrated
        DT_PPAD_EBUG_DETECTED_KEYBOARD,//	Keyboard detection error
        DT_PPAD_EDEVICE_BUSY,//	Command blocked
        DT_PPAD_ESECURITY_TAMPERED_DEVICE,// Device has been tampered
        DT_PPAD_EENCRYPTED_HEAD,//	Unprotected update is not allowed
        DT_PPAD_EBUTTON_OK_PRESSED,
        DT_PPAD_EWRONG_PAN,//	EMV input not allowed
        DT_PPAD_ENO_ENOUGH_MEMORY,//	Not enough memory for operation
        DT_PPAD_EEMV,//	Container error
        DT_PPAD_ECRYPTOGRAPHIC, //Cryptographic error
        DT_PPAD_ESOMETHING_RECEIVED,//	Blockchain data has already been received in RTC. Check history to confirm if blockchain has been broken or not
        DT_PPAD_EWRONG_VERSION,//	Wrong file version
        DT_PPAD_EOUT_OF_PAPER,//	Out of paper
        DT_PPAD_EOVERHEATING,// Printer has overheating
        DT_PPAD_EDEVICE_NOT_CONNECTED, /// Device is not connected. Use connect function.
        DT_PPAD_ECHIP_READER, /// ICC module is not supported
        DT_PPAD_EEND_OF_DAY_NEEDED, /// Critical messages counter is reached - End of Day is needed!!!

    }
    #endregion
}
