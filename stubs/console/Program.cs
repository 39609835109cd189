// Stand-in for the PIN pad on a serial cable: runs the PIN pad stand-in, with a bank host
// stand-in, on a serial device path such as the far end of a socat pty pair.
// Usage: PinPadConsole <device> [--tls] [--balance <minor units>]
using Stubs;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: PinPadConsole <device> [--tls] [--balance <minor units>]");
    return 2;
}
int at = Array.IndexOf(args, "--balance");
using var bank = new BankHost(args.Contains("--tls"), at > 0 ? long.Parse(args[at + 1]) : 1000000);
var pad = new PinPadDevice { BankAddress = "127.0.0.1", BankPort = bank.Port, BankSocketType = bank.Tls ? 3 : 1 };
Console.WriteLine($"PIN pad on {args[0]}, bank host on 127.0.0.1:{bank.Port}{(bank.Tls ? " (TLS)" : "")}");
try
{
    pad.RunOn(args[0]);
}
catch (IOException)
{
}
return 0;
