/*
 * Tests Transaction, which takes an array of TLV records and derives amounts, texts, dates, flags
 * and error messages from particular tags. Small helpers build the records, and Purchase builds a
 * minimal successful purchase that individual tests extend. The merchant text test changes the
 * global language with Language.SetLanaguage and must restore it, because later Transaction reads
 * depend on that setting.
 */
using System.Text;
using Sybedor;
using WelroNor;
using Xunit;

public class TransactionTests
{
    /// <summary>
    /// The last argument is how many bytes the integer value takes.
    /// </summary>
    static TLV Int(uint tag, int value, int bytes) => TLV.tlvWithInt(tag, value, bytes);
    static TLV Text(uint tag, string value) => TLV.tlvWithString(tag, value);

    /// <summary>
    /// Extra records are appended after the base ones, so one that repeats a base tag, such as
    /// 0x81, replaces the base value.
    /// </summary>
    static TLV[] Purchase(string authorization, params TLV[] more)
    {
        // With DF10 set to 1 the type is a purchase, and DF05 at 0 keeps it from counting as
        // declined.
        var tags = new List<TLV> { Int(0xDF10, 1, 1), Int(0xDF05, 0, 1), Text(0xDF08, authorization), Int(0x81, 1000, 4) };
        tags.AddRange(more);
        return tags.ToArray();
    }

    [Fact]
    public void ReadsAmountsTotalsAndCardData()
    {
        var transaction = new Transaction(Purchase("123456",
            Int(0xDF63, 150, 4), Int(0x9F04, 2000, 4), Text(0xDF27, "EUR"), Text(0xDF0A, "411111******1111"),
            Text(0x5F20, "IVAN IVANOV"), Int(0xDF25, 1, 1), TLV.tlvWithHexString(0x9F41, "00000123"), Int(0x81, 1234, 4)));

        // The last copy of a repeated tag wins.
        Assert.Equal("12.34", transaction.GetAmount());
        // Amounts are minor units with two decimals: 1234 becomes "12.34", split into "12" and
        // "34".
        Assert.Equal("12", transaction.GetAmountBase());
        Assert.Equal("34", transaction.GetAmountFraction());
        Assert.Equal("1.50", transaction.GetService());
        // The amount without tip is the amount less the service: 12.34 - 1.50 = 10.84.
        Assert.Equal("10.84", transaction.GetAmountWithoutTip());
        Assert.Equal("20.00", transaction.GetAmountCashback());
        // The total is the amount plus the cashback, 12.34 + 20.00 = 32.34; the service is not
        // added again.
        Assert.Equal("32.34", transaction.GetTotal());
        Assert.Equal("EUR", transaction.GetCurrencyShortName());
        Assert.Equal("411111******1111", transaction.GetMaskedPAN());
        Assert.Equal("IVAN IVANOV", transaction.GetCardholderName());
        Assert.Equal(PAYMENT_INTERFACE.PAYMENT_INTERFACE_CONTACTLESS, transaction.GetPaymentInterface());
        // Only the last six of the eight digits in 9F41 are kept.
        Assert.Equal("000123", transaction.GetSequenceCounter());
        Assert.Equal("123456", transaction.GetHostAuthorizationCode());
        Assert.Equal(BORICA_TRANSACTION_TYPE.PURCHASE, transaction.GetTransactionType());
        Assert.Equal("Purchase", transaction.GetTitle());
        Assert.True(transaction.IsSuccessful());
    }

    [Fact]
    public void MissingTagsGiveTheDefaults()
    {
        // A DF10 value of 10 is end of day, and no other tags are set, so every getter falls back
        // to its default.
        var transaction = new Transaction(new[] { Int(0xDF10, 10, 1) });

        Assert.Equal("0.00", transaction.GetAmount());
        Assert.Equal("", transaction.GetSecondaryAmount());
        Assert.Equal("BGN", transaction.GetCurrencyShortName());
        Assert.Equal("EUR", transaction.GetSecondaryCurrencyShortName());
        Assert.Equal(PAYMENT_INTERFACE.PAYMENT_INTERFACE_UNKNOWN, transaction.GetPaymentInterface());
        Assert.Equal(-1, transaction.GetBatchNumber());
        Assert.Equal("End Of Day", transaction.GetTitle());
        Assert.Equal("", transaction.GetErrorMessage());
        Assert.False(transaction.IsReceiptRequired());
    }

    [Fact]
    public void MerchantTextsReadInTheLanguagesCodePage()
    {
        var name = TLV.tlvWithData(0xDF31, Encoding.GetEncoding(1251).GetBytes("Магазин"));
        var city = TLV.tlvWithData(0xDF30, Encoding.GetEncoding(28592).GetBytes("Iaşi"));
        var englishCity = TLV.tlvWithData(0xDF2C, Encoding.GetEncoding(1252).GetBytes("Café City"));
        try
        {
            // Language 1 reads DF31 as code page 1251, and language 2 reads DF30 as code page
            // 28592.
            Language.SetLanaguage(1);
            Assert.Equal("Магазин", new Transaction(new[] { name }).GetMerchantName());
            Language.SetLanaguage(2);
            Assert.Equal("Iaşi", new Transaction(new[] { city }).GetMerchantCity());
            // With no local tag, the English one is read as code page 1252.
            Assert.Equal("Café City", new Transaction(new[] { englishCity }).GetMerchantCity());
            Assert.Equal("", new Transaction(new[] { name }).GetMerchantAddress());
        }
        finally
        {
            // The language is process-wide, so it is reset to 0 even when an assertion fails, or
            // later tests would decode text differently.
            Language.SetLanaguage(0);
        }
        // Under language 0, the 9F16 bytes still decode as code page 1251 text.
        Assert.Equal("Магазин", new Transaction(new[] { TLV.tlvWithData(0x9F16, Encoding.GetEncoding(1251).GetBytes("Магазин")) }).GetTerminalMerchantID());
    }

    [Fact]
    public void DateComesFromBcdDateAndTime()
    {
        var date = TLV.tlvWithHexString(0x9A, "240307");
        // 9A gives the date 2024-03-07 and 9F21 the time 13:45:09; without 9F21 the time is
        // midnight.
        Assert.Equal(new DateTime(2024, 3, 7, 13, 45, 9), new Transaction(new[] { date, TLV.tlvWithHexString(0x9F21, "134509") }).GetDate());
        Assert.Equal(new DateTime(2024, 3, 7), new Transaction(new[] { date }).GetDate());
    }

    [Fact]
    public void HangingSignatureAndReceiptRules()
    {
        // Any nonzero DF12 marks the transaction as hanged.
        Assert.True(new Transaction(Purchase("1", Int(0xDF12, 1, 1))).IsHanged());
        Assert.False(new Transaction(Purchase("1", Int(0xDF12, 0, 1))).IsHanged());
        // DF23 at 1 means a client signature only, and 2 means a merchant signature.
        Assert.True(new Transaction(Purchase("1", Int(0xDF23, 1, 1))).HasClientSignature());
        Assert.False(new Transaction(Purchase("1", Int(0xDF23, 1, 1))).HasMerchantSignature());
        Assert.True(new Transaction(Purchase("1", Int(0xDF23, 2, 1))).HasMerchantSignature());
        // The static overloads answer by transaction type alone: an authorization needs a receipt
        // but not a fiscal receipt.
        Assert.True(Transaction.IsFiscalReceiptRequired(BORICA_TRANSACTION_TYPE.PURCHASE_CODE));
        Assert.False(Transaction.IsFiscalReceiptRequired(BORICA_TRANSACTION_TYPE.AUTHORIZATION));
        Assert.True(Transaction.IsReceiptRequired(BORICA_TRANSACTION_TYPE.AUTHORIZATION));
    }

    [Fact]
    public void VoidEligibilityAgainstAListWithAVoid()
    {
        var purchase = new Transaction(Purchase("111111"));
        // A void has DF10 set to 7 and refers to its purchase through the same DF08 authorization
        // code.
        var voidOfIt = new[] { Int(0xDF10, 7, 1), Int(0xDF05, 0, 1), Text(0xDF08, "111111") };
        var otherPurchase = Purchase("222222");

        Assert.True(purchase.CanBeVoided(new[] { otherPurchase }));
        // A purchase stops being voidable once the list holds a void with its authorization code;
        // purchases with other codes don't matter.
        Assert.False(purchase.CanBeVoided(new[] { otherPurchase, voidOfIt }));
        Assert.Equal(BORICA_TRANSACTION_TYPE.VOID_PURCHASE, purchase.GetVoidTransactionType());
        Assert.True(new Transaction(voidOfIt).IsVoid());
        Assert.False(new Transaction(voidOfIt).CanBeVoided());
        // A declined transaction can't be voided.
        Assert.False(new Transaction(Purchase("3", Int(0xDF05, 1, 1))).CanBeVoided());
    }

    [Fact]
    public void ErrorMessagesForHostPinPadAndPaymentEngineCodes()
    {
        // A DF09 host code takes priority over the DF06 code.
        Assert.Equal("Insufficient funds (51)", new Transaction(Purchase("", Int(0xDF09, 51, 1), Int(0xDF06, 8, 2))).GetErrorMessage());
        Assert.Equal("There is no data to be returned (8)", new Transaction(Purchase("", Int(0xDF06, 8, 2))).GetErrorMessage());
        var engine = new Transaction(Purchase("", Int(0xDF06, 0x8003, 2)));
        // 0x8003 is reported as code 3 with its own text, and it makes the transaction
        // unsuccessful even though DF05 is 0.
        Assert.Equal("No common application (3)", engine.GetErrorMessage());
        Assert.False(engine.IsSuccessful());
    }
}
