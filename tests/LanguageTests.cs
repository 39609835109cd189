/*
 * Checks the static Language tables: text for each language index, lookups for bank and error
 * codes, the message PinpadException builds, an empty result for missing entries, and the
 * exception for a bank code beyond the table. The language is process-wide, so the first test
 * restores index 0 in finally for other tests that expect English text.
 */
using Sybedor;
using WelroNor;
using Xunit;

public class LanguageTests
{
    [Fact]
    public void EachLanguagesTextAndEmptyForAMissingEntry()
    {
        string[] purchase = { "Purchase", "ПОКУПКА", "Vanzare", "PIRKIMAS" };
        try
        {
            for (int language = 0; language < 4; language++)
            {
                // Indexes 0 to 3 select the languages whose purchase text is listed above, in the
                // same order.
                Language.SetLanaguage(language);
                Assert.Equal(language, Language.GetCurrentLanguage());
                Assert.Equal(purchase[language], Language.Get(UI.TransactionPurchase));
            }
            Language.SetLanaguage(1);
            Assert.Equal("Недостатъчна наличност", Language.GetBorica(51));
            Assert.Equal("Няма данни", Language.GetPinPadError(PPErrors.DT_PPAD_ENO_DATA));
            Assert.Equal("Няма апликация", Language.GetPaymentEngineError(PЕErrors.PAY_CHIP_ERR_NO_COMMON_APPLICATION));
            Assert.Equal("Няма данни", new PinpadException(8).Message);
            // An entry left empty for a language, a key with no entry, and codes with none.
            Assert.Equal("", Language.Get(UI.TransactionComplete));
            Assert.Equal("", Language.Get(UI.Title));
            Assert.Equal("", Language.GetPinPadError(PPErrors.DT_PPAD_EBASE));
            Assert.Equal("", Language.GetPaymentEngineError(PЕErrors.PAY_CL_ERR_INVALID_IAD));
        }
        finally
        {
            Language.SetLanaguage(0);
        }
        // Back at index 0, the entry that was empty for language 1 has text, and
        // PinpadException(8) maps to DT_PPAD_ENO_DATA with its English message.
        Assert.Equal("Transaction complete", Language.Get(UI.TransactionComplete));
        var exception = new PinpadException(8);
        Assert.Equal(PPErrors.DT_PPAD_ENO_DATA, exception.errorCode);
        Assert.Equal("There is no data to be returned", exception.Message);
    }

    [Fact]
    public void ABankCodePastTheTableThrows()
    {
        Assert.Throws<IndexOutOfRangeException>(() => Language.GetBorica(100));
    }
}
