using System;

namespace BellaVia.Net.Dns
{
    /// <summary>
    /// Raised by DnsServer for each query. The handler sets Response; a null Response sends
    /// nothing back.
    /// </summary>
    public class QueryReceivedEventArgs : EventArgs
    {
        public QueryReceivedEventArgs(DnsMessageBase query)
        {
            this.Query = query;
        }

        public DnsMessageBase Query { get; private set; }

        public DnsMessageBase Response { get; set; }
    }
}
