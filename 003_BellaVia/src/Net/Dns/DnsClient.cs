using BellaVia.Common;
using System;
using System.Net;
using System.Net.Sockets;

namespace BellaVia.Net.Dns
{
    /// <summary>
    /// Asks one DNS server over UDP port 53 and waits for the answer that carries the query's ID;
    /// a truncated answer is asked for again over TCP.
    /// </summary>
    public class DnsClient
    {
        private const int DnsPort = 53;

        private static Random random = new Random();

        private IPAddress server;

        private int queryTimeout;

        /// <param name="queryTimeout">Milliseconds to wait for the answer.</param>
        public DnsClient(IPAddress server, int queryTimeout)
        {
            this.server = server;
            this.queryTimeout = queryTimeout;
        }

        /// <summary>
        /// Sends a query with recursion desired. Returns the answer, or null on timeout or error.
        /// </summary>
        public DnsMessage Resolve(string name, RecordType recordType, RecordClass recordClass)
        {
            DnsMessage query = new DnsMessage();
            lock (random)
            {
                query.TransactionID = (ushort)random.Next(0x10000);
            }
            query.IsQuery = true;
            query.OperationCode = OperationCode.Query;
            query.IsRecursionDesired = true;
            query.Questions.Add(new DnsQuestion(name, recordType, recordClass));

            try
            {
                using (Socket socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    // A connected socket hears of a closed port at once instead of waiting for the
                    // timeout.
                    socket.Connect(new IPEndPoint(server, DnsPort));
                    socket.Send(query.Encode());

                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(queryTimeout);
                    byte[] buffer = new byte[65535];
                    while (true)
                    {
                        int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (remaining <= 0)
                        {
                            return null;
                        }
                        socket.ReceiveTimeout = remaining;
                        int received = socket.Receive(buffer);

                        DnsMessage response;
                        try
                        {
                            response = DnsMessage.Parse(buffer, received);
                        }
                        catch (FormatException)
                        {
                            continue;
                        }

                        if (!response.IsQuery && response.TransactionID == query.TransactionID)
                        {
                            // A truncated answer is asked for again over TCP, which carries it
                            // whole.
                            return response.IsTruncated ? resolveTcp(query, deadline) : response;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.TRACE, this, "Resolve", "No answer from " + server + ". Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Asks over TCP port 53 within what is left until the deadline. Returns the answer, or
        /// null when the time runs out or the connection ends first.
        /// </summary>
        private DnsMessage resolveTcp(DnsMessage query, DateTime deadline)
        {
            using (Socket socket = new Socket(server.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
            {
                IAsyncResult connecting = socket.BeginConnect(new IPEndPoint(server, DnsPort), null, null);
                int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0 || !connecting.AsyncWaitHandle.WaitOne(remaining))
                {
                    return null;
                }
                socket.EndConnect(connecting);

                remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0)
                {
                    return null;
                }
                socket.SendTimeout = remaining;
                socket.ReceiveTimeout = remaining;
                using (NetworkStream stream = new NetworkStream(socket))
                {
                    DnsServer.WriteTcpMessage(stream, query.Encode());
                    byte[] data = DnsServer.ReadTcpMessage(stream);
                    DnsMessage response = data == null ? null : DnsMessage.Parse(data);
                    return response != null && !response.IsQuery && response.TransactionID == query.TransactionID ? response : null;
                }
            }
        }
    }
}
