/*
 * Wires a test to a pad: the constructor starts socat to make a linked pty pair in a fresh temp
 * folder, runs the pad on one end, and opens SybedorPay over DTWindowsSerialComm on the other.
 * ConnectAsync adds optional bank settings and a setup callback before connecting. CompleteAsync
 * waits for a transaction's completion event, and PullCable or Dispose end the pair. Wait is the
 * one timeout all tests share.
 */
using System.Diagnostics;
using Sybedor;
using Sybedor.Communication;
using Stubs;
using WelroNor;

/// <summary>
/// SybedorPay on DTWindowsSerialComm over a socat pty pair, with the PIN pad stand-in on the far
/// end.
/// </summary>
public sealed class PadLink : IDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    public readonly PinPadDevice Pad = new PinPadDevice();
    public readonly DTWindowsSerialComm Comm;
    public readonly SybedorPay Pay;
    public readonly string Port, FarEnd;
    private readonly Process socat;
    private readonly string folder;

    /// <summary>Opens the pair; the pad runs on the far end unless runPad is false.</summary>
    public PadLink(bool runPad = true)
    {
        folder = Directory.CreateTempSubdirectory("padlink").FullName;
        Port = Path.Combine(folder, "port");
        FarEnd = Path.Combine(folder, "pad");
        // socat creates the links asynchronously, so the loop polls every 20 ms for up to 10 s for
        // both; if they never appear, the code goes on regardless.
        socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={FarEnd}");
        var end = DateTime.Now + TimeSpan.FromSeconds(10);
        while (!(File.Exists(Port) && File.Exists(FarEnd)) && DateTime.Now < end)
            Thread.Sleep(20);
        if (runPad)
        {
            // An IOException from RunOn, as when PullCable closes the pty, ends the thread
            // quietly, and as a background thread it cannot keep the test process alive.
            var thread = new Thread(() =>
            {
                try
                {
                    Pad.RunOn(FarEnd);
                }
                catch (IOException)
                {
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
        Comm = new DTWindowsSerialComm(Port);
        Pay = new SybedorPay(Comm);
    }

    public static async Task<PadLink> ConnectAsync(BankHost bank = null, Action<PinPadDevice> setup = null)
    {
        var link = new PadLink();
        // Bank settings go in before setup, so setup can override them; the bank's Tls flag picks
        // the SSL or plain TCP socket type.
        if (bank != null)
        {
            link.Pad.BankAddress = "127.0.0.1";
            link.Pad.BankPort = bank.Port;
            link.Pad.BankSocketType = bank.Tls ? SybedorPay.SOCKET_TYPE_TCP_SSL : SybedorPay.SOCKET_TYPE_TCP;
        }
        setup?.Invoke(link.Pad);
        await link.Pay.ConnectAsync();
        return link;
    }

    public Task<Transaction> CompleteAsync(Func<Task> start) => CompleteAsync(Pay, start);

    /// <summary>Runs start and waits for the transaction it starts on pay to complete.</summary>
    public static async Task<Transaction> CompleteAsync(SybedorPay pay, Func<Task> start)
    {
        // RunContinuationsAsynchronously keeps the waiting test from running inline on the thread
        // that raises the event. The handler is added before start, so a completion raised during
        // start is not missed. The finally always unsubscribes and ends the transaction, even on
        // timeout.
        var completed = new TaskCompletionSource<TLV[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        SybedorPay.OnTransactionCompleteEventHandler handler = tags => completed.TrySetResult(tags);
        pay.OnTransactionComplete += handler;
        try
        {
            await start();
            return new Transaction(await completed.Task.WaitAsync(Wait));
        }
        finally
        {
            pay.OnTransactionComplete -= handler;
            await pay.EndTransactionAsync();
        }
    }

    /// <summary>Ends the pty pair, as a pulled cable.</summary>
    public void PullCable()
    {
        socat.Kill();
        socat.WaitForExit();
    }

    public void Dispose()
    {
        Pay.Disconnect();
        PullCable();
        Directory.Delete(folder, true);
    }
}
