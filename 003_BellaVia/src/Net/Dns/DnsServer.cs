using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BellaVia.Net.Dns
{
    /// <summary>
    /// Listens on UDP and TCP port 53 of one address. Each query is handed to QueryReceived, and
    /// the Response its handler sets is sent back; over TCP each message carries a two-byte length
    /// in front. Data that does not parse as a query is dropped.
    /// </summary>
    public class DnsServer
    {
        private const int DnsPort = 53;

        private const int TcpTimeout = 10000;

        private IPAddress bindAddress;

        private int udpListenerCount;

        private int tcpListenerCount;

        private Socket udpSocket;

        private TcpListener tcpListener;

        public event EventHandler<QueryReceivedEventArgs> QueryReceived;

        public DnsServer(IPAddress bindAddress, int udpListenerCount, int tcpListenerCount)
        {
            this.bindAddress = bindAddress;
            this.udpListenerCount = udpListenerCount;
            this.tcpListenerCount = tcpListenerCount;
        }

        /// <summary>
        /// Binds both ports and starts the listener threads; throws when a port cannot be bound.
        /// </summary>
        public void Start()
        {
            Socket udp = new Socket(bindAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            TcpListener tcp = new TcpListener(bindAddress, DnsPort);
            try
            {
                udp.Bind(new IPEndPoint(bindAddress, DnsPort));
                tcp.Start();
            }
            catch
            {
                udp.Close();
                tcp.Stop();
                throw;
            }

            udpSocket = udp;
            tcpListener = tcp;

            for (int i = 0; i < udpListenerCount; i++)
            {
                new Thread(() => listenUdp(udp)) { IsBackground = true, Name = "DnsServer UDP " + bindAddress }.Start();
            }
            for (int i = 0; i < tcpListenerCount; i++)
            {
                new Thread(() => listenTcp(tcp)) { IsBackground = true, Name = "DnsServer TCP " + bindAddress }.Start();
            }
        }

        /// <summary>
        /// Closes both ports; the listener threads end with them.
        /// </summary>
        public void Stop()
        {
            if (udpSocket != null)
            {
                udpSocket.Close();
                udpSocket = null;
            }
            if (tcpListener != null)
            {
                tcpListener.Stop();
                tcpListener = null;
            }
        }

        private void listenUdp(Socket socket)
        {
            byte[] buffer = new byte[65535];
            while (true)
            {
                EndPoint remote = new IPEndPoint(bindAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int received;
                try
                {
                    received = socket.ReceiveFrom(buffer, ref remote);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // A closed socket ends the thread on the next call; any other error, such as
                    // a reset from a client that went away, only skips this datagram.
                    continue;
                }

                byte[] response = processMessage(buffer, received);
                if (response != null)
                {
                    try
                    {
                        socket.SendTo(response, remote);
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }

        private void listenTcp(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    return;
                }

                using (client)
                {
                    try
                    {
                        client.ReceiveTimeout = TcpTimeout;
                        client.SendTimeout = TcpTimeout;
                        NetworkStream stream = client.GetStream();
                        byte[] lengthField;
                        // The connection stays open for further queries until the client closes
                        // it or sends something that is not a query.
                        while ((lengthField = readExactly(stream, 2)) != null)
                        {
                            byte[] message = readExactly(stream, (lengthField[0] << 8) | lengthField[1]);
                            byte[] response = message == null ? null : processMessage(message, message.Length);
                            if (response == null)
                            {
                                break;
                            }
                            stream.Write(new byte[] { (byte)(response.Length >> 8), (byte)response.Length }, 0, 2);
                            stream.Write(response, 0, response.Length);
                        }
                    }
                    catch (IOException)
                    {
                    }
                    catch (SocketException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }

        private static byte[] readExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(data, read, count - read);
                if (n == 0)
                {
                    return null;
                }
                read += n;
            }
            return data;
        }

        /// <summary>
        /// Returns the encoded response, or null when nothing is to be sent.
        /// </summary>
        private byte[] processMessage(byte[] buffer, int length)
        {
            DnsMessage query;
            try
            {
                query = DnsMessage.Parse(buffer, length);
            }
            catch (FormatException)
            {
                return null;
            }
            if (!query.IsQuery)
            {
                return null;
            }

            EventHandler<QueryReceivedEventArgs> handler = QueryReceived;
            if (handler == null)
            {
                return null;
            }
            QueryReceivedEventArgs args = new QueryReceivedEventArgs(query);
            handler(this, args);

            try
            {
                return args.Response == null ? null : args.Response.Encode();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
