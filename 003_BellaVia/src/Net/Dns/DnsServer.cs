using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BellaVia.Net.Dns
{
    /// <summary>
    /// Listens on UDP and TCP port 53 of one address. Each query is handed to QueryReceived, and
    /// the Response its handler sets is sent back; over TCP each message carries a two-byte length
    /// in front. Data that does not parse as a query is dropped. Over UDP a response longer than
    /// the client can take is cut short with TC set.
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

                byte[] response = processMessage(buffer, received, true);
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
                        byte[] message;
                        // The connection stays open for further queries until the client closes
                        // it or sends something that is not a query.
                        while ((message = ReadTcpMessage(stream)) != null)
                        {
                            byte[] response = processMessage(message, message.Length, false);
                            if (response == null)
                            {
                                break;
                            }
                            WriteTcpMessage(stream, response);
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

        /// <summary>
        /// Reads one message with its two-byte length in front; null when the stream ends first.
        /// </summary>
        internal static byte[] ReadTcpMessage(Stream stream)
        {
            byte[] lengthField = readExactly(stream, 2);
            return lengthField == null ? null : readExactly(stream, (lengthField[0] << 8) | lengthField[1]);
        }

        internal static void WriteTcpMessage(Stream stream, byte[] message)
        {
            stream.Write(new byte[] { (byte)(message.Length >> 8), (byte)message.Length }, 0, 2);
            stream.Write(message, 0, message.Length);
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
        private byte[] processMessage(byte[] buffer, int length, bool udp)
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
                if (args.Response == null)
                {
                    return null;
                }
                byte[] response = args.Response.Encode();
                return udp ? truncate(response, maxUdpLength(query)) : response;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// What a client takes over UDP: 512 bytes, or the larger size its OPT record offers
        /// (RFC 6891, 6.2.5).
        /// </summary>
        private static int maxUdpLength(DnsMessage query)
        {
            DnsRecord opt = query.AdditionalRecords.FirstOrDefault(i => i.RecordType == RecordType.Opt);
            return opt == null ? 512 : Math.Max(512, (int)opt.RecordClass);
        }

        /// <summary>
        /// A response longer than maxLength goes out with TC set and only the records that fit,
        /// dropped from the end of the additional, authority and then answer sections, so the
        /// client asks again over TCP.
        /// </summary>
        private static byte[] truncate(byte[] response, int maxLength)
        {
            if (response.Length <= maxLength)
            {
                return response;
            }
            DnsMessage message = DnsMessage.Parse(response);
            message.IsTruncated = true;
            List<DnsRecord>[] sections = { message.AdditionalRecords, message.AuthorityRecords, message.AnswerRecords };
            List<DnsRecord> section;
            while (response.Length > maxLength && (section = sections.FirstOrDefault(i => i.Count > 0)) != null)
            {
                section.RemoveAt(section.Count - 1);
                response = message.Encode();
            }
            return response;
        }
    }
}
