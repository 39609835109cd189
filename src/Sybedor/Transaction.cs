/*
 * Reads transaction fields out of one decoded array of tag-length-value records. Each getter looks
 * up its tag with TLV.findLastTag, so the last occurrence of a repeated tag wins. Amounts are
 * big-endian integers in minor units and are formatted as whole.fraction strings. Text comes out
 * as ASCII, except that merchant details use a code page chosen from Language's current language
 * index. The type and result getters feed the void checks, and CanBeVoided(TLV[][]) builds a
 * temporary Transaction for each stored record array to look for a void with the same host
 * authorization code. Most getters return an empty string, zero, -1 or a fixed default when their
 * tag is missing.
 */
using System;
using System.Globalization;
using System.Text;
using WelroNor;
using static WelroNor.SybedorPay;

namespace Sybedor
{
    public class Transaction
    {
        /// <summary>
        /// Holds the array reference passed to the constructor. Every getter searches it afresh, so
        /// later changes to the array show up in later calls.
        /// </summary>
        private TLV[] tags;

        public Transaction(TLV[] data)
        {
            this.tags = data;
        }

        /// <summary>
        /// Casts the value of tag DF10 to the type enum. There is no fallback here: findLastTag
        /// returns null when the tag is missing, and reading IntValue then throws. Every type-based
        /// method below therefore needs DF10 to be present.
        /// </summary>
        public BORICA_TRANSACTION_TYPE GetTransactionType()
        {
            return (BORICA_TRANSACTION_TYPE)(int)(TLV.findLastTag(0xDF10, tags).IntValue);
        }

        public bool IsVoid()
        {
            var type = GetTransactionType();

            switch (type)
            {
                case BORICA_TRANSACTION_TYPE.VOID_PURCHASE:
                case BORICA_TRANSACTION_TYPE.VOID_AUTHORIZATION:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True only when tag DF12 exists and equals the external-completion reversal code. A
        /// missing tag means false.
        /// </summary>
        public bool IsHanged()
        {
            var tag = TLV.findLastTag(0xDF12, tags);

            return ((tag != null) && (tag.IntValue == (ulong)EXTERNAL_COMPLETION_CODES.EXTERNAL_COMPLETION_REVERSAL));
        }

        /// <summary>
        /// Only the three purchase kinds need a fiscal receipt. IsReceiptRequired below adds
        /// authorization, and void types need neither.
        /// </summary>
        public static bool IsFiscalReceiptRequired(BORICA_TRANSACTION_TYPE type)
        {
            switch (type)
            {
                case BORICA_TRANSACTION_TYPE.PURCHASE:
                case BORICA_TRANSACTION_TYPE.PURCHASE_CASHBACK:
                case BORICA_TRANSACTION_TYPE.PURCHASE_CODE:
                    return true;
            }

            return false;
        }

        public static bool IsReceiptRequired(BORICA_TRANSACTION_TYPE type)
        {
            switch (type)
            {
                case BORICA_TRANSACTION_TYPE.PURCHASE:
                case BORICA_TRANSACTION_TYPE.PURCHASE_CASHBACK:
                case BORICA_TRANSACTION_TYPE.AUTHORIZATION:
                case BORICA_TRANSACTION_TYPE.PURCHASE_CODE:
                    return true;
            }

            return false;
        }

        public bool IsFiscalReceiptRequired()
        {
            return IsFiscalReceiptRequired(GetTransactionType());
        }

        public bool IsReceiptRequired()
        {
            return IsReceiptRequired(GetTransactionType());
        }

        /// <summary>
        /// Maps an original type to the type that reverses it: the three purchase kinds map to
        /// purchase void and authorization maps to authorization void. Every other type, voids
        /// included, gives UNKNOWN, which CanBeVoided treats as not voidable.
        /// </summary>
        public BORICA_TRANSACTION_TYPE GetVoidTransactionType()
        {
            var type = GetTransactionType();

            switch (type)
            {
                case BORICA_TRANSACTION_TYPE.PURCHASE:
                    return BORICA_TRANSACTION_TYPE.VOID_PURCHASE;
                case BORICA_TRANSACTION_TYPE.PURCHASE_CASHBACK:
                    return BORICA_TRANSACTION_TYPE.VOID_PURCHASE;
                case BORICA_TRANSACTION_TYPE.AUTHORIZATION:
                    return BORICA_TRANSACTION_TYPE.VOID_AUTHORIZATION;
                case BORICA_TRANSACTION_TYPE.PURCHASE_CODE:
                    return BORICA_TRANSACTION_TYPE.VOID_PURCHASE;
            }

            return BORICA_TRANSACTION_TYPE.UNKNOWN;
        }

        /// <summary>
        /// Checks the result first, so a declined purchase returns false without its type being
        /// mapped. This also needs tag DF05 to be present (see GetResult).
        /// </summary>
        public bool CanBeVoided()
        {
            if (GetResult() != TRANSACTION_RESULT.APPROVED)
                return false;

            var type = GetVoidTransactionType();

            if (type == BORICA_TRANSACTION_TYPE.UNKNOWN)
                return false;

            return true;
        }

        /// <summary>
        /// Has the same precondition as GetTransactionType: tag DF05 must be present.
        /// </summary>
        public TRANSACTION_RESULT GetResult()
        {
            return (TRANSACTION_RESULT)(int)(TLV.findLastTag(0xDF05, tags).IntValue);
        }

        public string GetHostAuthorizationCode()
        {
            var t = TLV.findLastTag(0xDF08, tags);

            if (t != null)
                return t.StringValue;

            return "";
        }

        /// <summary>
        /// Adds a history scan to the single check. Any stored transaction that is a void and
        /// carries the same DF08 code means this one has already been reversed. The codes compare
        /// as exact strings, and a missing DF08 reads as an empty string, so two records without
        /// the tag count as a match. Each stored array needs DF10, because IsVoid reads it.
        /// </summary>
        public bool CanBeVoided(TLV[][] transactions)
        {
            if (!CanBeVoided())
                return false;

            string code = GetHostAuthorizationCode();

            foreach (TLV[] tran in transactions)
            {
                Transaction t = new Transaction(tran);

                if (t.IsVoid() && (t.GetHostAuthorizationCode() == code))
                    return false;
            }

            return true;
        }

        public string GetTitle()
        {
            return Language.Get(GetTitleId());
        }

        /// <summary>
        /// The date and time tags hold packed decimal, so their hex-digit strings read directly as
        /// digits, six per three bytes, for the yyMMddHHmmss pattern. With only a date present, the
        /// time is midnight. With neither tag, the current local time is returned. ParseExact
        /// throws if the digits are not a valid date or time.
        /// </summary>
        public DateTime GetDate()
        {
            TLV date = TLV.findLastTag(0x9A, tags); //'YYMMDD'
            TLV time = TLV.findLastTag(0x9F21, tags); //'HHMMSS'
            if ((date == null) && (time == null))
                return DateTime.Now;

            DateTime dt;
            if (time == null)
                dt = DateTime.ParseExact(date.HexStringValue + "000000", "yyMMddHHmmss", CultureInfo.InvariantCulture);
            else
                dt = DateTime.ParseExact(date.HexStringValue + time.HexStringValue, "yyMMddHHmmss", CultureInfo.InvariantCulture);

            return dt;
        }

        public string GetCardholderName()
        {
            TLV tag = TLV.findLastTag(0x5F20, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        /// <summary>
        /// All three purchase kinds share one purchase title, and any type not listed gets the
        /// unknown title.
        /// </summary>
        public UI GetTitleId()
        {
            switch (GetTransactionType())
            {
                case BORICA_TRANSACTION_TYPE.PURCHASE:
                    return UI.TransactionPurchase;
                case BORICA_TRANSACTION_TYPE.PURCHASE_CASHBACK:
                    return UI.TransactionPurchase;
                case BORICA_TRANSACTION_TYPE.AUTHORIZATION:
                    return UI.TransactionAuthorization;
                case BORICA_TRANSACTION_TYPE.PURCHASE_CODE:
                    return UI.TransactionPurchase;
                case BORICA_TRANSACTION_TYPE.VOID_PURCHASE:
                    return UI.TransactionVoidPurchase;
                case BORICA_TRANSACTION_TYPE.VOID_AUTHORIZATION:
                    return UI.TransactionVoidAuthorization;
                case BORICA_TRANSACTION_TYPE.END_OF_DAY:
                    return UI.TransactionEndOfDay;
                case BORICA_TRANSACTION_TYPE.TEST_CONNECTION:
                    return UI.TransactionTestConnection;
                case BORICA_TRANSACTION_TYPE.TERMINAL_UPDATE:
                    return UI.TransactionTerminalUpdate;
            }

            return UI.TransactionUnknown;
        }

        public string GetMaskedPAN()
        {
            TLV tag = TLV.findLastTag(0xDF0A, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        public string GetLoyaltyPoints()
        {
            TLV tag = TLV.findLastTag(0xDF0B, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        /// <summary>
        /// Reads the same DF0B bytes as a number rather than as ASCII text. The ASCII text "12",
        /// stored as 31 32, reads here as 0x3132 = 12594.
        /// </summary>
        public int GetLoyaltyPointsInt()
        {
            TLV tag = TLV.findLastTag(0xDF0B, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return 0;
        }

        /// <summary>
        /// Reads tag 81, the same tag as GetAmountInt, but as ASCII text.
        /// </summary>
        public string GetPoints()
        {
            TLV tag = TLV.findLastTag(0x81, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        /// <summary>
        /// Reads tag 81 as a big-endian integer in minor units. The cast to int keeps only the low
        /// 32 bits.
        /// </summary>
        public int GetAmountInt()
        {
            TLV tag = TLV.findLastTag(0x81, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return 0;
        }

        public int GetMaxCashbackAmountInt()
        {
            TLV tag = TLV.findLastTag(0xDF8104, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return 0;
        }

        public string GetBCardSCA_Declined()
        {
            TLV tag = TLV.findLastTag(0xDF8106, tags);
            if (tag != null)
                return tag.HexStringValue;

            return "";
        }

        /// <summary>
        /// Splits minor units into whole units and a two-digit fraction, so 1234 gives "12.34" and
        /// 5 gives "0.05".
        /// </summary>
        public string GetAmount()
        {
            int amount = this.GetAmountInt();

            return String.Format("{0:D}.{1:D2}", amount / 100, amount % 100);
        }

        public string GetAmountBase()
        {
            int amount = this.GetAmountInt();

            return String.Format("{0:D}", amount / 100);
        }

        public string GetAmountFraction()
        {
            int amount = this.GetAmountInt();

            return String.Format("{0:D2}", amount % 100);
        }

        /// <summary>
        /// Defaults to "BGN" when DF27 is missing, while the cashback currency name below defaults
        /// to an empty string.
        /// </summary>
        public string GetCurrencyShortName()
        {
            TLV tag = TLV.findLastTag(0xDF27, tags);
            if (tag != null)
                return tag.StringValue;

            return "BGN";
        }

        public string GetCashbackCurrencyShortName()
        {
            TLV tag = TLV.findLastTag(0xDF8105, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        public int GetSecondaryAmountInt()
        {
            TLV tag = TLV.findLastTag(0xDF04, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return 0;
        }

        /// <summary>
        /// Unlike GetSecondaryAmountInt, a missing DF04 gives an empty string rather than "0.00",
        /// so callers can tell an absent amount from zero.
        /// </summary>
        public string GetSecondaryAmount()
        {
            TLV tag = TLV.findLastTag(0xDF04, tags);
            if (tag != null)
            {
                ulong amount = tag.IntValue;

                return String.Format("{0:D}.{1:D2}", (int)(amount / 100), (int)(amount % 100));
            }

            return "";
        }

        public string GetSecondaryAmountBase()
        {
            TLV tag = TLV.findLastTag(0xDF04, tags);
            if (tag != null)
            {
                ulong amount = tag.IntValue;

                return String.Format("{0:D}", (int)(amount / 100));
            }

            return "";
        }

        public string GetSecondaryAmountFraction()
        {
            TLV tag = TLV.findLastTag(0xDF04, tags);
            if (tag != null)
            {
                ulong amount = tag.IntValue;

                return String.Format("{0:D2}", (int)(amount % 100));
            }

            return "";
        }

        /// <summary>
        /// Subtracts the DF63 service amount from tag 81, so 1150 with a 150 tip gives 1000.
        /// </summary>
        public int GetAmountWithoutTipInt()
        {
            return (GetAmountInt() - GetServiceInt());
        }

        public string GetAmountWithoutTip()
        {
            int amount = this.GetAmountWithoutTipInt();

            return String.Format("{0:D}.{1:D2}", amount / 100, amount % 100);
        }

        public int GetAmountCashbackInt()
        {
            TLV tag = TLV.findLastTag(0x9F04, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return 0;
        }

        public string GetAmountCashback()
        {
            TLV tag = TLV.findLastTag(0x9F04, tags);
            if (tag != null)
            {
                ulong amount = tag.IntValue;

                return String.Format("{0:D}.{1:D2}", (int)(amount / 100), (int)(amount % 100));
            }

            return "";
        }

        /// <summary>
        /// Returns the hex digits of DF7D, or the two-dash placeholder when the tag is missing.
        /// GetBCard_CID2 does the same with DF7E.
        /// </summary>
        public string GetBCard_CID1()
        {
            TLV tag = TLV.findLastTag(0xDF7D, tags);
            if (tag != null)
                return tag.HexStringValue;

            return "--";
        }

        public string GetBCard_CID2()
        {
            TLV tag = TLV.findLastTag(0xDF7E, tags);
            if (tag != null)
                return tag.HexStringValue;

            return "--";
        }

        /// <summary>
        /// Returns the raw ASCII text of DF7F, not a boolean.
        /// </summary>
        public string IsPinEntered_BCard()
        {
            TLV tag = TLV.findLastTag(0xDF7F, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        public int GetServiceInt()
        {
            TLV tag = TLV.findLastTag(0xDF63, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return 0;
        }

        public string GetService()
        {
            TLV tag = TLV.findLastTag(0xDF63, tags);
            if (tag != null)
            {
                ulong amount = tag.IntValue;

                return String.Format("{0:D}.{1:D2}", (int)(amount / 100), (int)(amount % 100));
            }

            return "";
        }

        public int GetSecondaryAmountOtherInt()
        {
            TLV tag = TLV.findLastTag(0xDF24, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return 0;
        }

        public string GetSecondaryAmountOther()
        {
            TLV tag = TLV.findLastTag(0xDF24, tags);
            if (tag != null)
            {
                ulong amount = tag.IntValue;

                return String.Format("{0:D}.{1:D2}", (int)(amount / 100), (int)(amount % 100));
            }

            return "";
        }

        public string GetSecondaryCurrencyShortName()
        {
            TLV tag = TLV.findLastTag(0xDF19, tags);
            if (tag != null)
                return tag.StringValue;

            return "EUR";
        }

        public int GetTotalInt()
        {
            // Total is the amount, which already holds the DF63 tip, plus cashback, all in cents:
            // 1150 + 2000 = 3150, shown as "31.50".
            return (GetAmountInt() + GetAmountCashbackInt());
        }

        public string GetTotal()
        {
            int total = this.GetTotalInt();

            return String.Format("{0:D}.{1:D2}", total / 100, total % 100);
        }

        /// <summary>
        /// Adds DF04 and DF24 in minor units, so 600 + 150 = 750, which GetSecondaryTotal shows as
        /// "7.50".
        /// </summary>
        public int GetSecondaryTotalInt()
        {
            return (GetSecondaryAmountInt() + GetSecondaryAmountOtherInt());
        }

        public string GetSecondaryTotal()
        {
            int total = this.GetSecondaryTotalInt();

            return String.Format("{0:D}.{1:D2}", total / 100, total % 100);
        }

        /// <summary>
        /// Both signature checks read DF23 and compare it against different signature results, so
        /// at most one of them is true for a given record.
        /// </summary>
        public bool HasClientSignature()
        {
            TLV tag = TLV.findLastTag(0xDF23, tags);

            return ((tag != null) && ((int)tag.IntValue == (int)SignatureResult.OK_CLIENT_SIGN));
        }

        public bool HasMerchantSignature()
        {
            TLV tag = TLV.findLastTag(0xDF23, tags);

            return ((tag != null) && (tag.IntValue == (ulong)SignatureResult.OK_MERCHANT_COPY_SIGN));
        }

        public string GetReferenceNumber()
        {
            TLV tag = TLV.findLastTag(0xDF01, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        /// <summary>
        /// Reads DF02. The void history check uses DF08 through GetHostAuthorizationCode instead.
        /// </summary>
        public string GetAuthorizationCode()
        {
            TLV tag = TLV.findLastTag(0xDF02, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        public string GetHostReferenceNumber()
        {
            TLV tag = TLV.findLastTag(0xDF07, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }        

        public string GetTerminalID()
        {
            TLV tag = TLV.findLastTag(0x9F1C, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        /// <summary>
        /// Maps Language's current index to a code page: 0 to 1252, 1 to 1251, 2 to ISO-8859-2
        /// (28592) and 3 to ISO-8859-4 (28594). Any other index falls back to 1252.
        /// </summary>
        public Encoding GetLanguageEncoding()
        {
            switch (Language.GetCurrentLanguage())
            {
                case 0:
                    return Encoding.GetEncoding(1252);
                case 1:
                    return Encoding.GetEncoding(1251);
                case 2:
                    return Encoding.GetEncoding(28592);
                case 3:
                    return Encoding.GetEncoding(28594);
                default:
                    return Encoding.GetEncoding(1252);
            }
        }

        /// <summary>
        /// Prefers the local tag decoded with the given encoding. Only when that tag is absent does
        /// it fall back to the Latin tag in code page 1252, and then to an empty string. A local
        /// tag that is present but empty gives an empty string, not the fallback, because GetString
        /// returns "" and not null.
        /// </summary>
        public string GetLocalizedString(uint tagEN, uint tagLocal, Encoding localEncoding)
        {
            var locTag = TLV.findLastTag(tagLocal, tags);

            string text = null;

            if (locTag != null)
            {
                text = locTag.StringValueWithEncoding(localEncoding);
            }

            if (text == null)
            {
                var latinTag = TLV.findLastTag(tagEN, tags);
                text = latinTag != null ? latinTag.StringValueWithEncoding(1252) : "";
            }

            return text;
        }

        public string GetMerchantName()
        {
            var encoding = GetLanguageEncoding();

            return GetLocalizedString(0xDF2D, 0xDF31, encoding);
        }

        public string GetMerchantCity()
        {
            var encoding = GetLanguageEncoding();

            return GetLocalizedString(0xDF2C, 0xDF30, encoding);
        }

        public string GetMerchantAddress()
        {
            var encoding = GetLanguageEncoding();

            return GetLocalizedString(0xDF2B, 0xDF2F, encoding);
        }

        /// <summary>
        /// Passes DF29 for both tags, so the value is always decoded with the language encoding,
        /// and a missing tag gives an empty string. GetMerchantPhone below does the same with DF28.
        /// </summary>
        public string GetMerchantPostalCode()
        {
            var encoding = GetLanguageEncoding();

            return GetLocalizedString(0xDF29, 0xDF29, encoding);
        }

        public string GetMerchantTitle()
        {
            var encoding = GetLanguageEncoding();

            return GetLocalizedString(0xDF2A, 0xDF2E, encoding);
        }

        public string GetMerchantPhone()
        {
            var encoding = GetLanguageEncoding();

            return GetLocalizedString(0xDF28, 0xDF28, encoding);
        }


        public string GetTerminalMerchantID()
        {
            TLV tag = TLV.findLastTag(0x9F16, tags);
            if (tag != null)
                return tag.StringValueWithEncoding(1251); //CP-1251 is default encoding!

            return "";
        }

        /// <summary>
        /// Drops the first two hex digits, which is the first byte of 9F41, so bytes 00 00 12 34
        /// give "001234".
        /// </summary>
        public string GetSequenceCounter()
        {
            TLV tag = TLV.findLastTag(0x9F41, tags);
            if (tag != null)
                return tag.HexStringValue.Substring(2);

            return "";
        }

        public string GetCardScheme()
        {
            TLV tag = TLV.findLastTag(0xDF00, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        /// <summary>
        /// -1 marks a missing tag, which keeps it distinct from a scheme value of 0.
        /// </summary>
        public int GetCardScheme_DF79()
        {
            TLV tag = TLV.findLastTag(0xDF79, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return -1;
        }

        public string GetApplicationIdentifier()
        {
            TLV tag = TLV.findLastTag(0x9F06, tags);
            if (tag != null)
                return tag.HexStringValue;

            return "";
        }

        /// <summary>
        /// Falls back to the 9F06 identifier, and from there to an empty string, when tag 84 is
        /// missing.
        /// </summary>
        public string GetDedicatedFileName_BCard()
        {
            TLV tag = TLV.findLastTag(0x84, tags);
            if (tag != null)
                return tag.HexStringValue;

            return GetApplicationIdentifier();
        }

        public string GetApplicationCryptogram()
        {
            TLV tag = TLV.findLastTag(0x9F26, tags);
            if (tag != null)
                return tag.HexStringValue;

            return "";
        }

        public int GetErrorCode()
        {
            TLV tag = TLV.findLastTag(0xDF06, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return 0;
        }

        public int GetHostErrorCode()
        {
            TLV tag = TLV.findLastTag(0xDF09, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return 0;
        }

        /// <summary>
        /// Success means both the host code DF09 and the local code DF06 are absent or zero.
        /// </summary>
        public bool IsSuccessful()
        {
            int hostErrorCode = GetHostErrorCode();
            int pinpadErrorCode = GetErrorCode();

            return ((hostErrorCode == 0) && (pinpadErrorCode == 0));
        }

        /// <summary>
        /// Host errors take priority over local ones. A local code above 32768 is a payment-engine
        /// error and is shown offset by 32768, so 32773 appears as (5). Codes from 1 to 32768 are
        /// pinpad errors and are shown as they are. With no error the result is an empty string.
        /// </summary>
        public string GetErrorMessage()
        {
            int hostErrorCode = GetHostErrorCode();

            if (hostErrorCode > 0)
                return (Language.GetBorica(hostErrorCode) + " (" + hostErrorCode.ToString() + ")");

            int pinpadErrorCode = GetErrorCode();

            if (pinpadErrorCode > 32768)
                return (Language.GetPaymentEngineError((PЕErrors)pinpadErrorCode) + " (" + (pinpadErrorCode - 32768).ToString() + ")");

            if (pinpadErrorCode > 0)
                return (Language.GetPinPadError((PPErrors)pinpadErrorCode) + " (" + pinpadErrorCode.ToString() + ")");

            return "";
        }
        public PAYMENT_INTERFACE GetPaymentInterface()
        {
            TLV tag = TLV.findLastTag(0xDF25, tags);
            if (tag != null)
                return (PAYMENT_INTERFACE)(int)tag.IntValue;

            return PAYMENT_INTERFACE.PAYMENT_INTERFACE_UNKNOWN;
        }

        public CONTACTLESS_CARD_SCHEME GetContactlessCardScheme()
        {
            TLV tag = TLV.findLastTag(0xDF60, tags);
            if (tag != null)
                return (CONTACTLESS_CARD_SCHEME)(int)tag.IntValue;

            return CONTACTLESS_CARD_SCHEME.CONTACTLESS_CARD_SCHEME_UNKNOWN;
        }

        /// <summary>
        /// Returns -1 when DF61 is missing, so batch 0 stays distinguishable.
        /// </summary>
        public int GetBatchNumber()
        {
            TLV tag = TLV.findLastTag(0xDF61, tags);
            if (tag != null)
                return (int)tag.IntValue;

            return -1;
        }

        public string GetInterfaceIdentifier()
        {
            TLV tag = TLV.findLastTag(0xDF62, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }

        public string GetReference()
        {
            TLV tag = TLV.findLastTag(0xDF03, tags);
            if (tag != null)
                return tag.StringValue;

            return "";
        }
    }
}
