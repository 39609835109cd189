using System.Buffers;


using System.Net.Sockets;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;


namespace WelroNor
{
    #region Class TRANSACTION_RECORD_TYPE

    /// <summary>
    /// Values are fixed integers, probably matched by the terminal protocol, so renumbering would
    /// change what is requested. The jump from 4 to 10 is deliberate.
    /// </summary>
    public enum TRANSACTION_RECORD_TYPE
    {
        FIRST_RECORD = 1,                // Prima inregistrare (cea mai veche)
        NEXT_RECORDS = 2,                // Tranzactii mai noi decat parametru citit de la ultima citire
        LAST_RECORDS = 3,                // Ultima inregistrare (cea mai noua)
        PREVIOUS_RECORDS = 4,            // Previous records (older)
        /// <summary>
        /// Value 10 stands apart from the 1–4 read modes.
        /// </summary>
        ALL_RECORDS_AS_EVENTS = 10,      // GetAllTransaction records as events to be processed in background
    }

    #endregion

    #region Class SimpleSocket

    /// <summary>
    /// A TCP connection to the bank host. Connect opens it synchronously and starts a background
    /// read that raises OnSocketData with each chunk read. OnSocketClosed follows when the peer
    /// closes or a read fails, never after Close().
    /// </summary>
    public class SimpleSocket
    {
        public delegate void OnSocketDataEventHandler(byte[] data);
        public event OnSocketDataEventHandler OnSocketData;

        public delegate void OnSocketClosedEventHandler();
        public event OnSocketClosedEventHandler OnSocketClosed;

        private TcpClient client;
        private Stream stream;
        private volatile bool closed = false;

        /// <summary>
        /// serverName is the name a secure connection authenticates; an empty one uses ip.
        /// </summary>
        public void Connect(string ip, int port, string serverName)
        {
            client = new TcpClient();
            try
            {
                client.Connect(ip, port);
                stream = OpenStream(client.GetStream(), string.IsNullOrEmpty(serverName) ? ip : serverName);
            }
            catch
            {
                client.Close();
                throw;
            }

            Thread readThread = new Thread(ReadThread);
            readThread.IsBackground = true;
            readThread.Start();
        }

        protected virtual Stream OpenStream(NetworkStream network, string serverName)
        {
            return network;
        }

        public void Write(byte[] data, int offset, int length)
        {
            stream.Write(data, offset, length);
        }

        public void Close()
        {
            closed = true;
            client?.Close();
        }

        private void ReadThread()
        {
            byte[] buffer = ArrayPool<byte>.Shared.Rent(4096);
            try
            {
                int bytes;
                while ((bytes = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    OnSocketData?.Invoke(buffer.AsSpan(0, bytes).ToArray());
                }
            }
            catch
            {
            }
            ArrayPool<byte>.Shared.Return(buffer);

            if (!closed)
                OnSocketClosed?.Invoke();
        }
    }

    #endregion

    #region Class SecureSocket

    /// <summary>
    /// SimpleSocket over TLS.
    /// </summary>
    public class SecureSocket : SimpleSocket
    {
        protected override Stream OpenStream(NetworkStream network, string serverName)
        {
            SslStream ssl = new SslStream(network, false, ValidateServerCertificate);
            ssl.AuthenticateAsClient(serverName);
            return ssl;
        }

        /// <summary>
        /// The terminal names no server to check against, so the bank host's certificate is
        /// accepted as it is presented.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }
    }

    #endregion

    /// <summary>
    /// Numbering starts at 1, so a default zero value names no menu.
    /// </summary>
    public enum TerminalMenu
    {
        MENU_TYPE_TRADING = 1,
        MENU_TYPE_TRADING_REF = 2,
        MENU_TYPE_TRADING_CASHBACK = 3,
        MENU_TYPE_HOTEL_RENT_A_CAR = 4,
        MENU_TYPE_BAR_RESTAURANT = 5,
        MENU_TYPE_BANK_CHANGE = 6,
        MENU_TYPE_TEST = 7
    }
}
