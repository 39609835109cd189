// Stand-in for the bank host (a server that can't be had). Listens on 127.0.0.1 on a port of its
// own, over plain TCP or over TLS with a self-signed certificate made at start, reads the PIN pad's
// requests (a two-byte length, then tag-length-value records) and answers each one: approval with
// an authorization code and host reference that it makes, or host code 51 when the amount is over
// the balance it was given.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Stubs
{
    public class BankHost : IDisposable
    {
        public const int INSUFFICIENT_FUNDS = 51;

        public readonly int Port;
        public readonly bool Tls;
        /// <summary>In minor units.</summary>
        public long Balance;

        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private int approvals = 0;

        public BankHost(bool tls, long balance)
        {
            Tls = tls;
            Balance = balance;
            if (tls)
            {
                using RSA key = RSA.Create(2048);
                var request = new CertificateRequest("CN=bank-host", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            }
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptAsync);
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (certificate != null)
                    {
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsServerAsync(certificate);
                        stream = ssl;
                    }
                    byte[] head = new byte[2];
                    while (true)
                    {
                        await stream.ReadExactlyAsync(head);
                        byte[] request = new byte[(head[0] << 8) | head[1]];
                        await stream.ReadExactlyAsync(request);
                        byte[] answer = Answer(request);
                        await stream.WriteAsync(new byte[] { (byte)(answer.Length >> 8), (byte)answer.Length }.Concat(answer).ToArray());
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Approves what the balance covers, with a code and reference of its own; declines the rest.
        /// </summary>
        private byte[] Answer(byte[] request)
        {
            var records = Tlv.Decode(request, 0);
            var amount = records.Where(t => t.Tag == 0x81).Select(t => t.Value).FirstOrDefault() ?? new byte[0];
            long value = amount.Aggregate(0L, (v, b) => (v << 8) | b);
            var answer = records.Where(t => t.Tag == 0x9F41).ToList();
            if (value > Balance)
            {
                answer.Add((0xDF09u, new byte[] { INSUFFICIENT_FUNDS }));
                return Tlv.Encode(answer);
            }
            int number = Interlocked.Increment(ref approvals);
            answer.Add((0xDF09u, new byte[] { 0 }));
            answer.Add((0xDF08u, Encoding.ASCII.GetBytes(((number * 7919 + value) % 1000000).ToString("D6"))));
            answer.Add((0xDF07u, Encoding.ASCII.GetBytes(DateTime.Now.ToString("yyMMdd") + number.ToString("D6"))));
            return Tlv.Encode(answer);
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
