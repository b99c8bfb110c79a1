namespace BellaVia.Net.Dns
{
    /// <summary>
    /// One entry of the question section. The name is held without the trailing dot, as in
    /// "www.example.com".
    /// </summary>
    public class DnsQuestion
    {
        public DnsQuestion(string name, RecordType recordType, RecordClass recordClass)
        {
            this.Name = name;
            this.RecordType = recordType;
            this.RecordClass = recordClass;
        }

        public string Name { get; set; }

        public RecordType RecordType { get; private set; }

        public RecordClass RecordClass { get; private set; }
    }
}
