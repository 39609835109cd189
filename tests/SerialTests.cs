/*
 * Runs SybedorPay end to end over a PadLink serial pair. It covers the connect handshake,
 * disconnect and pulled-cable reporting, port listing, terminal info and settings, payments
 * relayed to a BankHost, service transactions, transaction events and reports. Most tests open a
 * fresh link with PadLink.ConnectAsync, optionally with a bank and a pad setup, and run each
 * transaction through CompleteAsync, which waits for completion and then ends the transaction.
 * Records build up on the pad within a test, so later assertions depend on the order of the
 * earlier transactions.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Sybedor;
using Sybedor.Communication;
using Stubs;
using WelroNor;
using Xunit;

public class SerialLinkTests
{
    [Fact]
    public Task ConnectsWithTheDeviceInfoHandshakeAndReportsTheClosedPort() => Task.Run(async () =>
    {
        // Run where there is no synchronization context, as in a console program.
        using var link = new PadLink();
        // The serial set on the pad must come back through the handshake as Pay.serial, along with
        // the application firmware type.
        link.Pad.Serial = 7654321;
        await link.Pay.ConnectAsync();
        Assert.True(link.Pay.connected);
        Assert.True(link.Comm.IsConnected);
        Assert.Equal(7654321u, link.Pay.serial);
        Assert.Equal(PinPad.FIRMWARE_TYPE_APPLICATION, link.Pay.firmwareType);

        var disconnected = new TaskCompletionSource();
        link.Comm.OnDeviceDisconected += () => disconnected.TrySetResult();
        // Disconnect must also raise OnDeviceDisconected and clear connected.
        link.Pay.Disconnect();
        await disconnected.Task.WaitAsync(PadLink.Wait);
        Assert.False(link.Pay.connected);
    });

    [Fact]
    public async Task APulledCableIsReportedAsADisconnect()
    {
        using var link = await PadLink.ConnectAsync();
        var disconnected = new TaskCompletionSource();
        link.Comm.OnDeviceDisconected += () => disconnected.TrySetResult();
        // Killing socat closes the pty under the open port, and that alone must raise
        // OnDeviceDisconected.
        link.PullCable();
        await disconnected.Task.WaitAsync(PadLink.Wait);
    }

    [Fact]
    public async Task NoAnswerAtTheFarEndTimesOut()
    {
        // With no pad running nothing answers, so ConnectAsync must give up with a
        // TimeoutException and leave connected false.
        using var link = new PadLink(runPad: false);
        var error = await Assert.ThrowsAsync<TimeoutException>(link.Pay.ConnectAsync);
        Assert.Equal("Failed to connect to device", error.Message);
        Assert.False(link.Pay.connected);
    }

    [Fact]
    public void ListsTheOsPortsTitledAndSortedLeavingOutTheExceptions()
    {
        // This OS lists serial ports from /sys/class/tty, where no pty shows; with /sys/class
        // hidden in a mount namespace of its own, it lists /dev/tty* names, here links to a pty.
        using var link = new PadLink(runPad: false);
        string[] names = { "/dev/ttyUSB71", "/dev/ttyUSB70", "/dev/ttyACM70", "/dev/ttyUSB72x" };
        foreach (string name in names)
            File.CreateSymbolicLink(name, link.Port);
        try
        {
            var start = new ProcessStartInfo("unshare") { RedirectStandardOutput = true };
            // sh receives the assembly path as $0, and exec hands the shell over to dotnet, so the
            // exit code checked is the test program's own. The words ports and /dev/ttyUSB71 are
            // its arguments.
            foreach (string argument in new[] { "-m", "sh", "-c", "mount -t tmpfs none /sys/class && exec dotnet \"$0\" ports /dev/ttyUSB71", typeof(PadLink).Assembly.Location })
                start.ArgumentList.Add(argument);
            var child = Process.Start(start);
            string[] lines = child.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            child.WaitForExit();
            Assert.Equal(0, child.ExitCode);

            // Keeps only the lines for the links made here, since the host's own ports are listed
            // too.
            string[] ours = lines.Where(l => l.Contains("70") || l.Contains("71") || l.Contains("72")).ToArray();
            // Expected: sorted with ACM before USB, /dev/ttyUSB71 left out as the name given after
            // ports, the link /dev/ttyUSB72x titled /dev/ttyUSB72, and each line prefixed with
            // DTWindowsSerialComm.
            Assert.Equal(new[] { "DTWindowsSerialComm /dev/ttyACM70", "DTWindowsSerialComm /dev/ttyUSB70", "DTWindowsSerialComm /dev/ttyUSB72" }, ours);
        }
        finally
        {
            // The links live in /dev, outside the temp folder, so Dispose does not remove them.
            foreach (string name in names)
                File.Delete(name);
        }
    }
}

public class TerminalTests
{
    [Fact]
    public async Task InfoStatusAndPing()
    {
        using var link = await PadLink.ConnectAsync(setup: pad => { pad.ModelName = "PP900"; pad.FirmwareVersion = 0x0102030A; pad.Menu = 4; });
        await link.Pay.PinPad_PingAsync();

        PinPadInfo info = await link.Pay.GetPinPadInfoAsync();
        Assert.Equal("PP900", info.ModelName);
        Assert.Equal(link.Pad.SerialNumber, info.SerialNumber);
        Assert.Equal("01.02.03.10", info.FirmwareVersion);
        Assert.Equal(link.Pad.TerminalId, info.TerminalID);
        Assert.Equal(TerminalMenu.MENU_TYPE_HOTEL_RENT_A_CAR, info.Menu);

        // A fresh pad reports no reversal and needs neither end of day nor a TMS update. Each flag
        // set on the pad below is then expected in the next status read.
        PinPadStatus status = await link.Pay.GetPinPadStatus();
        Assert.Equal(Reversal.NoReversal, status.Rvrsl);
        Assert.False(status.EndOfDayRequired);
        Assert.False(status.TMSUpdateRequired);

        link.Pad.TmsUpdateRequired = true;
        status = await link.Pay.GetPinPadStatus();
        Assert.True(status.TMSUpdateRequired);
        Assert.False(status.EndOfDayRequired);

        // With EndOfDayLimit at 0, the status must call for end of day.
        link.Pad.EndOfDayLimit = 0;
        status = await link.Pay.GetPinPadStatus();
        Assert.True(status.EndOfDayRequired);
        Assert.False(status.TMSUpdateRequired);

        link.Pay.Disconnect();
        // After Disconnect, a ping must throw MissingMemberException.
        await Assert.ThrowsAsync<MissingMemberException>(link.Pay.PinPad_PingAsync);
    }

    [Fact]
    public async Task TheClockReadsBackWhatWasSet()
    {
        using var link = await PadLink.ConnectAsync();
        var date = new DateTime(2031, 2, 3, 4, 5, 6);
        await link.Pay.SetDateTimeAsync(date);
        // The pad's clock runs on after it is set, so up to 2 s past the set time is accepted.
        // SetCurrentDateTimeAsync uses the local clock, so 2 s either way is allowed there.
        Assert.InRange(await link.Pay.GetDateTimeAsync() - date, TimeSpan.Zero, TimeSpan.FromSeconds(2));

        // rtcSetDateTime is a second way to set the clock, and it must read back the same, here a
        // year earlier.
        await link.Pay.rtcSetDateTime(date.AddYears(-1));
        Assert.InRange(await link.Pay.GetDateTimeAsync() - date.AddYears(-1), TimeSpan.Zero, TimeSpan.FromSeconds(2));

        await link.Pay.SetCurrentDateTimeAsync();
        Assert.InRange(await link.Pay.GetDateTimeAsync() - DateTime.Now, TimeSpan.FromSeconds(-2), TimeSpan.FromSeconds(2));
    }

    [Fact]
    public async Task TheSystemMenuFlagReadsBackWhatWasSet()
    {
        using var link = await PadLink.ConnectAsync();
        Assert.False(await link.Pay.GetIfSystemMenuIsHiddenAsync());
        await link.Pay.SetSystemMenuHiddenAsync(true);
        Assert.True(await link.Pay.GetIfSystemMenuIsHiddenAsync());
        await link.Pay.SetSystemMenuHiddenAsync(false);
        Assert.False(await link.Pay.GetIfSystemMenuIsHiddenAsync());
    }
}

public class PaymentTests
{
    [Fact]
    public async Task APurchaseRelayedOverTcpCompletesWithItsAmount()
    {
        // A comma is accepted in amounts: 12,34 comes back as 12.34. The reply must carry a
        // six-character authorization code, a reference, the masked card number and the merchant
        // name.
        using var bank = new BankHost(false, 100000);
        using var link = await PadLink.ConnectAsync(bank);
        Transaction purchase = await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("12,34"));

        Assert.Equal("12.34", purchase.GetAmount());
        Assert.Equal(BORICA_TRANSACTION_TYPE.PURCHASE, purchase.GetTransactionType());
        Assert.Equal(TRANSACTION_RESULT.APPROVED, purchase.GetResult());
        Assert.Equal(6, purchase.GetHostAuthorizationCode().Length);
        Assert.NotEqual("", purchase.GetHostReferenceNumber());
        Assert.Equal("411111******1111", purchase.GetMaskedPAN());
        Assert.Equal(link.Pad.TerminalId, purchase.GetTerminalID());
        Assert.Equal("MERCHANT LTD", purchase.GetMerchantName());
        Assert.True(purchase.IsSuccessful());
        Assert.True(purchase.CanBeVoided());
    }

    [Fact]
    public async Task APurchaseRelayedOverTlsInChunksOfTheTerminalsMtu()
    {
        using var bank = new BankHost(true, 100000);
        // With an Mtu of 16 the bank exchange is split: there is more than one chunk and each
        // recorded chunk is 1 to 16 bytes. The amount 7.5 comes back as 7.50.
        using var link = await PadLink.ConnectAsync(bank, pad => pad.Mtu = 16);
        Transaction purchase = await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("7.5"));

        Assert.Equal("7.50", purchase.GetAmount());
        Assert.Equal(TRANSACTION_RESULT.APPROVED, purchase.GetResult());
        Assert.True(link.Pad.BankChunks.Count > 1);
        Assert.All(link.Pad.BankChunks, size => Assert.InRange(size, 1, 16));
    }

    [Fact]
    public async Task APurchaseOverTheBalanceIsDeclinedWithHostCode51()
    {
        // With 1000 as the bank's second argument, a purchase of 10.01 must be declined with host
        // code 51. The error message is that code's text followed by the code in brackets, and a
        // declined purchase cannot be voided.
        using var bank = new BankHost(false, 1000);
        using var link = await PadLink.ConnectAsync(bank);
        Transaction purchase = await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("10.01"));

        Assert.Equal(TRANSACTION_RESULT.DECLINED, purchase.GetResult());
        Assert.Equal(51, purchase.GetHostErrorCode());
        Assert.Equal(Language.GetBorica(51) + " (51)", purchase.GetErrorMessage());
        Assert.False(purchase.CanBeVoided());
    }

    [Fact]
    public async Task ABankThatRefusesTheConnectionIsReportedToTheTerminal()
    {
        // Binding port 0 gets a free port from the OS; stopping the listener leaves nothing on it,
        // so the pad's connect is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using var link = await PadLink.ConnectAsync(setup: pad => { pad.BankAddress = "127.0.0.1"; pad.BankPort = port; });
        Transaction purchase = await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("5"));

        // A refused bank ends the purchase in ERROR marked as hanged. It also leaves a pending
        // reversal in the status and adds nothing to the report.
        Assert.Equal(TRANSACTION_RESULT.ERROR, purchase.GetResult());
        Assert.True(purchase.IsHanged());
        Assert.Equal(Reversal.Reversal_R, (await link.Pay.GetPinPadStatus()).Rvrsl);
        Assert.Empty(await link.Pay.StartReportAsync());
    }

    [Fact]
    public async Task ARequestAfterTheBankClosedTheSocketIsReportedUnsent()
    {
        var bank = new TcpListener(IPAddress.Loopback, 0);
        bank.Start();
        var closedByBank = new TaskCompletionSource();
        // The bank accepts, closes the socket and waits 500 ms before it releases the held frame
        // through closedByBank.
        _ = bank.AcceptTcpClientAsync().ContinueWith(accepted => { accepted.Result.Close(); Thread.Sleep(500); closedByBank.SetResult(); });
        using var link = await PadLink.ConnectAsync(setup: pad => { pad.BankAddress = "127.0.0.1"; pad.BankPort = ((IPEndPoint)bank.LocalEndpoint).Port; });
        // The terminal sends its request to the bank only after the bank has closed the socket.
        var output = link.Pad.Output;
        // Wraps the pad's output: a frame that matches both byte checks is held until closedByBank
        // completes, and every frame then goes on through the saved output.
        link.Pad.Output = frame =>
        {
            if (frame[1] == 15 && frame[5] == 0x03)
                closedByBank.Task.Wait();
            output(frame);
        };
        Transaction purchase = await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("5"));
        bank.Stop();

        Assert.Equal(TRANSACTION_RESULT.ERROR, purchase.GetResult());
        Assert.True(purchase.IsHanged());
    }

    [Fact]
    public async Task AMinusOrBlankAmountThrows()
    {
        using var link = await PadLink.ConnectAsync();
        // A minus amount and a blank one must be refused for each start method. With language 1
        // set, the message comes from that language's table. The empty report at the end shows
        // that none of these calls left a record.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => link.Pay.StartPurchaseAsync("-1"));
        Assert.Equal("Invalid amount", error.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => link.Pay.StartPurchaseAsync(" "));
        await Assert.ThrowsAsync<ArgumentException>(() => link.Pay.StartPurchaseReferenceAsync("-2", "REF"));
        try
        {
            Language.SetLanaguage(1);
            error = await Assert.ThrowsAsync<ArgumentException>(() => link.Pay.StartVoidPurchaseAsync("-3", "", "123456"));
            Assert.Equal("Невалиден параметър 'amount'", error.Message);
        }
        finally
        {
            Language.SetLanaguage(0);
        }
        Assert.Empty(await link.Pay.GetAllTransactionsReport_WithTLVAsync());
    }

    [Fact]
    public async Task EachPaymentCarriesItsTypeAndCodes()
    {
        using var bank = new BankHost(false, 100000);
        using var link = await PadLink.ConnectAsync(bank);
        Transaction authorization = await link.CompleteAsync(() => link.Pay.StartAuthorizationAsync("20"));
        Transaction withCode = await link.CompleteAsync(() => link.Pay.StartPurchaseCodeAsync("3.10", "REF001", "654321"));
        // The reference text is Cyrillic, so it is read back from receipt tag DF03 with code page
        // 1251.
        Transaction withReference = await link.CompleteAsync(() => link.Pay.StartPurchaseReferenceAsync("4", "Заявка 7"));
        TLV[] referenceReceipt = await link.Pay.GetReceiptTags_AllAsync();
        Transaction refund = await link.CompleteAsync(() => link.Pay.StartRefundAsync("1.99", "REF002", "111111"));

        Assert.Equal(BORICA_TRANSACTION_TYPE.AUTHORIZATION, authorization.GetTransactionType());
        Assert.Equal("20.00", authorization.GetAmount());
        Assert.Equal(BORICA_TRANSACTION_TYPE.PURCHASE_CODE, withCode.GetTransactionType());
        Assert.Equal("REF001", withCode.GetReferenceNumber());
        Assert.Equal(BORICA_TRANSACTION_TYPE.PURCHASE, withReference.GetTransactionType());
        Assert.Equal("Заявка 7", TLV.findLastTag(0xDF03, referenceReceipt).StringValueWithEncoding(1251));
        Assert.Equal(BORICA_TRANSACTION_TYPE.REFUND, refund.GetTransactionType());
        Assert.Equal("1.99", refund.GetAmount());

        TLV[][] report = await link.Pay.GetAllTransactionsReport_WithTLVAsync();
        // CanBeVoided consults the report: withCode can be voided before its void and not after.
        Assert.True(withCode.CanBeVoided(report));
        string code = withCode.GetHostAuthorizationCode();
        // A void passes the original amount, host reference and authorization code, and the void
        // keeps that code.
        Transaction voidPurchase = await link.CompleteAsync(() => link.Pay.StartVoidPurchaseAsync("3.10", withCode.GetHostReferenceNumber(), code));
        Transaction voidAuthorization = await link.CompleteAsync(() => link.Pay.StartVoidAuthorizationAsync("20", "", authorization.GetHostAuthorizationCode()));

        Assert.Equal(BORICA_TRANSACTION_TYPE.VOID_PURCHASE, voidPurchase.GetTransactionType());
        Assert.Equal(code, voidPurchase.GetHostAuthorizationCode());
        Assert.True(voidPurchase.IsVoid());
        Assert.Equal(BORICA_TRANSACTION_TYPE.VOID_AUTHORIZATION, voidAuthorization.GetTransactionType());
        report = await link.Pay.GetAllTransactionsReport_WithTLVAsync();
        Assert.False(withCode.CanBeVoided(report));
        // Report order follows the transactions: entry 0 is the authorization, now voided, and
        // entry 2 is the referenced purchase, which can still be voided.
        Assert.False(new Transaction(report[0]).CanBeVoided(report));
        Assert.True(new Transaction(report[2]).CanBeVoided(report));
    }
}

public class ServiceTransactionTests
{
    [Fact]
    public async Task TestConnectionTmsUpdateAndEndOfDayWithItsReport()
    {
        using var bank = new BankHost(false, 100000);
        // TmsUpdateRequired set at setup must be cleared by the TMS update transaction.
        using var link = await PadLink.ConnectAsync(bank, pad => pad.TmsUpdateRequired = true);
        Transaction test = await link.CompleteAsync(link.Pay.StartTestConnectionAsync);
        Assert.Equal(BORICA_TRANSACTION_TYPE.TEST_CONNECTION, test.GetTransactionType());
        Assert.Equal(TRANSACTION_RESULT.APPROVED, test.GetResult());

        Transaction update = await link.CompleteAsync(link.Pay.StartTMSUpdateAsync);
        Assert.Equal(BORICA_TRANSACTION_TYPE.TERMINAL_UPDATE, update.GetTransactionType());
        Assert.False((await link.Pay.GetPinPadStatus()).TMSUpdateRequired);

        await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("1"));
        await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("2"));
        TLV[][] report = null;
        // StartEndOfDayAsync returns the day's records, which the lambda stores while
        // CompleteAsync waits for the end-of-day completion. The two purchases come back in order,
        // and the report is empty afterwards.
        Transaction endOfDay = await link.CompleteAsync(async () => report = await link.Pay.StartEndOfDayAsync());

        Assert.Equal(BORICA_TRANSACTION_TYPE.END_OF_DAY, endOfDay.GetTransactionType());
        Assert.Equal(TRANSACTION_RESULT.APPROVED, endOfDay.GetResult());
        Assert.Equal(new[] { "1.00", "2.00" }, report.Select(r => new Transaction(r).GetAmount()));
        Assert.Empty(await link.Pay.GetAllTransactionsReport_WithTLVAsync());
    }
}

public class TransactionEventTests
{
    [Fact]
    public async Task StatusIntermediateAndLogEventsArriveWithTheirContent()
    {
        using var bank = new BankHost(false, 100000);
        using var link = await PadLink.ConnectAsync(bank);
        var statuses = new List<EMVUIStatusMessage>();
        var intermediate = new TaskCompletionSource<TLV[]>();
        var log = new TaskCompletionSource<TLV[]>();
        // Statuses go into the list under a lock, because they may arrive on another thread while
        // the test later reads the list.
        link.Pay.ОnTransactionStatusMessage += message => { lock (statuses) statuses.Add(message); };
        link.Pay.OnIntermediateTransactionComplete += tags => intermediate.TrySetResult(tags);
        link.Pay.OnSendLogData += tags => log.TrySetResult(tags);
        Transaction purchase = await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("3"));

        // The intermediate result carries the masked PAN in DF0A. The log data belongs to the same
        // transaction, which a matching sequence counter shows.
        Assert.Equal("411111******1111", TLV.findLastTag(0xDF0A, await intermediate.Task.WaitAsync(PadLink.Wait)).StringValue);
        Assert.Equal(purchase.GetSequenceCounter(), new Transaction(await log.Task.WaitAsync(PadLink.Wait)).GetSequenceCounter());
        // Status frames come back to back, often several in one read.
        await Task.Delay(200);
        // Both sides are sorted, so only which statuses arrived is checked, not their order.
        lock (statuses)
            Assert.Equal(new[] { EMVUIStatusMessage.PAY_CL_UI_APPROVED, EMVUIStatusMessage.PRESENT_CARD, EMVUIStatusMessage.PROCESSING, EMVUIStatusMessage.ONLINE_AUTHORIZATION }.Order(), statuses.Order());
    }

    [Fact]
    public async Task TheChosenApplicationOrWithNoHandlerTheFirst()
    {
        using var link = await PadLink.ConnectAsync(setup: pad => pad.Applications = new[] { ("VISA CREDIT", "A0000000031010"), ("BORICA", "A0000002241010") });
        // With no OnApplicationSelection handler, the first listed application is used.
        Transaction first = await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("1"));
        Assert.Equal("A0000000031010", first.GetApplicationIdentifier());

        string[] offered = null;
        // The handler receives the application names and answers with an index; IndexOf gives 1
        // for the second name, whose AID must then be in the transaction.
        link.Pay.OnApplicationSelection += async names =>
        {
            offered = names;
            await link.Pay.SendChipApplicationAsync(Array.IndexOf(names, "BORICA"));
        };
        Transaction chosen = await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("2"));
        Assert.Equal(new[] { "VISA CREDIT", "BORICA" }, offered);
        Assert.Equal("A0000002241010", chosen.GetApplicationIdentifier());
    }
}

public class ReportTests
{
    /// <summary>
    /// The tags asked for in the report reads: amount (81) and sequence counter (9F41).
    /// </summary>
    static readonly BORICA_TAGS[] AmountAndStan = { BORICA_TAGS.TAG_81_AMOUNT_AUTHORISED, BORICA_TAGS.TAG_9F41_TRANSACTION_SEQUENCE_COUNTER };

    [Fact]
    public async Task RecordsComeInOrderUntilTheTerminalHasNoMore()
    {
        using var bank = new BankHost(false, 1000);
        using var link = await PadLink.ConnectAsync(bank);
        // Four transactions in order. Per the comment below, the 99 purchase is the declined one,
        // yet the full report still lists all four.
        foreach (var start in new Func<Task>[] {
            () => link.Pay.StartPurchaseAsync("1"), () => link.Pay.StartAuthorizationAsync("2"),
            () => link.Pay.StartPurchaseAsync("99"), () => link.Pay.StartPurchaseAsync("4") })
            await link.CompleteAsync(start);

        TLV[][] all = await link.Pay.GetAllTransactionsReport_WithTLVAsync();
        Assert.Equal(new[] { "1.00", "2.00", "99.00", "4.00" }, all.Select(r => new Transaction(r).GetAmount()));
        // The report leaves out the authorization and the declined purchase.
        Assert.Equal(new[] { "1.00", "4.00" }, (await link.Pay.StartReportAsync()).Select(r => new Transaction(r).GetAmount()));

        // Paging starts at the newest record: LAST gives 4.00 as 400 in the amount tag, PREVIOUS
        // steps to 99.00 as 9900, and NEXT goes back to 4.00. One more NEXT past the newest must
        // throw DT_PPAD_ENO_DATA. Only the requested tags come back, so DF05 is absent.
        TLV[] last = await link.Pay.GetReportTagsAsync(TRANSACTION_RECORD_TYPE.LAST_RECORDS, AmountAndStan);
        Assert.Equal(400UL, TLV.findLastTag(0x81, last).IntValue);
        Assert.Null(TLV.findLastTag(0xDF05, last));
        TLV[] previous = await link.Pay.GetReportTagsAsync(TRANSACTION_RECORD_TYPE.PREVIOUS_RECORDS, AmountAndStan);
        Assert.Equal(9900UL, TLV.findLastTag(0x81, previous).IntValue);
        await link.Pay.GetReportTagsAsync(TRANSACTION_RECORD_TYPE.NEXT_RECORDS, AmountAndStan);
        var error = await Assert.ThrowsAsync<PinpadException>(() => link.Pay.GetReportTagsAsync(TRANSACTION_RECORD_TYPE.NEXT_RECORDS, AmountAndStan));
        Assert.Equal(PPErrors.DT_PPAD_ENO_DATA, error.errorCode);

        // all[1] is the authorization, so its sequence counter reads back an amount of 2.00 as
        // 200; a counter that no record has must throw.
        int stan = int.Parse(new Transaction(all[1]).GetSequenceCounter());
        TLV[] byStan = await link.Pay.GetReportTagsByStanAsync(stan, AmountAndStan);
        Assert.Equal(200UL, TLV.findLastTag(0x81, byStan).IntValue);
        await Assert.ThrowsAsync<PinpadException>(() => link.Pay.GetReportTagsByStanAsync(stan + 100, AmountAndStan));
    }

    [Fact]
    public async Task TheTerminalsHeaderTagsReplaceTheRecords()
    {
        using var link = await PadLink.ConnectAsync();
        // These header tags are set on the pad before the purchase. The receipt and the full
        // report still give MERCHANT LTD and no phone, while the amount of 1.00 reads as 100.
        link.Pad.Header[0xDF2D] = "NEW NAME"u8.ToArray();
        link.Pad.Header[0xDF28] = "0888123456"u8.ToArray();
        await link.CompleteAsync(() => link.Pay.StartPurchaseAsync("1"));

        TLV[] receipt = await link.Pay.GetReceiptTags_AsTLVAsync(new[] { BORICA_TAGS.TAG_DF2D_TERMINAL_MERCHANT_NAME_EN, BORICA_TAGS.TAG_DF28_TERMINAL_MERCHANT_PHONE, BORICA_TAGS.TAG_81_AMOUNT_AUTHORISED });
        Assert.Equal(100UL, TLV.findLastTag(0x81, receipt).IntValue);
        var fromReceipt = new Transaction(receipt);
        Assert.Equal("MERCHANT LTD", fromReceipt.GetMerchantName());
        Assert.Equal("SOFIA", fromReceipt.GetMerchantCity());
        Assert.Equal("", fromReceipt.GetMerchantPhone());

        var fromReport = new Transaction((await link.Pay.GetAllTransactionsReport_WithTLVAsync())[0]);
        Assert.Equal("MERCHANT LTD", fromReport.GetMerchantName());
        // Read by STAN, the record keeps the terminal's own.
        var byStan = new Transaction(await link.Pay.GetReportTagsByStanAsync(int.Parse(fromReport.GetSequenceCounter()), new[] { BORICA_TAGS.TAG_DF2D_TERMINAL_MERCHANT_NAME_EN }));
        Assert.Equal("NEW NAME", byStan.GetMerchantName());
    }
}
