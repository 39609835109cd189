// A purchase on the PIN pad at the far end of a serial port.
// Usage: Example <port> <amount>
using Sybedor;
using Sybedor.Communication;
using WelroNor;

// The port name and the amount are both positional and required; anything shorter exits with code
// 2 before a connection is made.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: Example <port> <amount>");
    return 2;
}
var pay = new SybedorPay(new DTWindowsSerialComm(args[0]));
var completed = new TaskCompletionSource<TLV[]>();
pay.ОnTransactionStatusMessage += message => Console.WriteLine($"status: {message}");
pay.OnTransactionComplete += tags => completed.TrySetResult(tags);

await pay.ConnectAsync();
PinPadInfo info = await pay.GetPinPadInfoAsync();
Console.WriteLine($"PIN pad {info.ModelName}, serial {info.SerialNumber}, firmware {info.FirmwareVersion}, TID {info.TerminalID}, menu {info.Menu}");
PinPadStatus status = await pay.GetPinPadStatus();
Console.WriteLine($"reversal {status.Rvrsl}, end of day required {status.EndOfDayRequired}, TMS update required {status.TMSUpdateRequired}");

// The amount goes through as the raw command-line string and is never parsed here.
await pay.StartPurchaseAsync(args[1]);
var transaction = new Transaction(await completed.Task);
await pay.EndTransactionAsync();
Console.WriteLine($"{transaction.GetTitle()} {transaction.GetAmount()} {transaction.GetCurrencyShortName()}: {transaction.GetResult()}");
Console.WriteLine($"authorization code {transaction.GetHostAuthorizationCode()}, card {transaction.GetMaskedPAN()}");
Console.WriteLine($"merchant {transaction.GetMerchantName()}, {transaction.GetDate()}");
Console.WriteLine($"error message: {transaction.GetErrorMessage()}");

// Only the number of records that StartReportAsync returns is printed.
Console.WriteLine($"records in the report: {(await pay.StartReportAsync()).Length}");
pay.Disconnect();
return 0;
