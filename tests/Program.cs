using Sybedor.Communication;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class Program
{
    /// <summary>
    /// "ports [exception...]" prints what WindowsSerialPort.GetPortNames lists, a line a port, for
    /// the test that runs it where the OS lists /dev names.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "ports")
        {
            foreach (DTBaseComm port in WindowsSerialPort.GetPortNames(args.Skip(1).ToArray()))
                Console.WriteLine(port.GetType().Name + " " + port.Title);
        }
        return 0;
    }
}
