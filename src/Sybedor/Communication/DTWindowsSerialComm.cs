using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace Sybedor.Communication
{
	public class DTWindowsSerialComm : DTBaseComm
	{
		private SerialPort com;
        private bool threadRunning;

		public DTWindowsSerialComm(SerialPort port)
		{
			Title = port.PortName;
			Description = "";
			PortType = CommPortType.SerialPort;
			com = port;
		}

		public DTWindowsSerialComm(string portName)
            : this(new SerialPort(portName))
        {
        }

        public override async Task ConnectAsync()
        {
            await Task.Run(() =>
            {
                com.NewLine = "\r\n";
                com.BaudRate = 115200;
                com.StopBits = StopBits.One;
                com.Parity = Parity.None;
                com.Handshake = Handshake.None;
                com.WriteTimeout = 1000;
                com.ReadTimeout = 1000;
                com.Open();

                // Reading starts only after Open succeeds, since the loop exits as soon as the
                // port is not open. The loop counts as running from here, so a CloseAsync right
                // after waits for it.
                Thread receiveThread = new Thread(ReceiveThread);
                threadRunning = true;
                receiveThread.Start();

                IsConnected = true;
            });
        }

		private void ReceiveThread()
		{
            Thread.CurrentThread.Name = "ReceiveThread";
            Thread.CurrentThread.IsBackground = true;
			Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
			
			byte[] data = new byte[512];
			while (true)
			{
				try
				{
					if (this.com == null || !this.com.IsOpen) break;
					// Read blocks for up to ReadTimeout; a timeout throws, and the catch keeps
					// looping while the port is still open.
					int bytes = this.com.Read(data, 0, data.Length);
					if (bytes > 0)
					{
						NewDataReceived(data, bytes);
					}
				}
				catch (Exception ex)
				{
					// A read timeout keeps the loop going; any other failure, such as a removed
					// adapter, or a closed port counts as a disconnect.
					if (this.com != null && (!this.com.IsOpen || !(ex is TimeoutException)))
                    {
						// CloseAsync may be closing the port at the same time, which fails this
						// close; the port ends closed either way.
						try
						{
							this.com.Close();
						}
						catch
						{
						}
						DeviceDisconnected();
						break;
					}
				}
			}

            threadRunning = false;
        }

        public override async Task CloseAsync()
        {
            com?.Close();
            // Waits for the receive loop to see the closed port and leave before reporting
            // disconnected.
            while (threadRunning)
                await Task.Delay(10);

            IsConnected = false;
        }

        protected override Task WriteDataAsync(byte[] data, int offset, int len)
        {
			com.Write(data, offset, len);
            return Task.CompletedTask;
        }

    }
}
