/*
 * Keeps the selected language as one shared static index and uses it to pick that language's entry
 * from lookup tables for UI text, pin pad errors, payment engine errors and Borica error codes.
 */
namespace Sybedor
{
    public static partial class Language
    {
        /// <summary>
        /// Each value matches the number GetCurrentLanguage returns for that language.
        /// </summary>
        public static uint LANG_ENGLISH = 0;
        public static uint LANG_BULGARIAN = 1;
        public static uint LANG_ROMANIAN = 2;
        public static uint LANG_LITHUANIAN = 3;

        private static uint language = 0;

        public static void SetLanaguage(int index)
        {
            language = (uint)index;
        }

        /// <summary>
        /// Any stored value other than 1, 2 or 3 is reported as 0.
        /// </summary>
        public static int GetCurrentLanguage()
        {
            if (language == 1)
                return 1;
            else if (language == 2)
                return 2;
            else if (language == 3)
                return 3;
            else
                return 0;
        }

        public static string Get(UI index)
        {
            // An unknown key yields an empty string instead of an exception.
            if (Text.ContainsKey(index))
                return Text[index][language];
            else
                return "";
        }

        public static string GetPinPadError(PPErrors index)
        {
            if (PinPError.ContainsKey(index))
                return PinPError[index][language];
            else
                return "";
        }

        public static string GetPaymentEngineError(PЕErrors index)
        {
            if (PaymentEngineError.ContainsKey(index))
                return PaymentEngineError[index][language];
            else
                return "";
        }

        public static string GetBorica(int index)
        {
            // Borica errors sit in a two-index table, indexed by code then language, with no key
            // check.
            return BoricaErrors[index, language];
        }
    }
}
