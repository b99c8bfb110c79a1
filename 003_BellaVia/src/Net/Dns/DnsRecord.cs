namespace BellaVia.Net.Dns
{
    /// <summary>
    /// One resource record of the answer, authority or additional section. Data is the RDATA with
    /// every name in it written out in full, never as a compression pointer, so the record can be
    /// written into any other message and its names stay right.
    /// </summary>
    public class DnsRecord
    {
        public DnsRecord(string name, RecordType recordType, RecordClass recordClass, int timeToLive, byte[] data)
        {
            this.Name = name;
            this.RecordType = recordType;
            this.RecordClass = recordClass;
            this.TimeToLive = timeToLive;
            this.Data = data;
        }

        public string Name { get; private set; }

        public RecordType RecordType { get; private set; }

        public RecordClass RecordClass { get; private set; }

        /// <summary>
        /// Seconds, as the 32-bit field reads. An OPT record keeps its flags here, so the bits are
        /// copied unchanged and a value with the high bit set reads as negative.
        /// </summary>
        public int TimeToLive { get; private set; }

        public byte[] Data { get; private set; }
    }
}
