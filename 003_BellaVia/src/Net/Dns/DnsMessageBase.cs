namespace BellaVia.Net.Dns
{
    /// <summary>
    /// The header of a DNS message (RFC 1035, 4.1.1): the ID and the flags word.
    /// </summary>
    public abstract class DnsMessageBase
    {
        public ushort TransactionID { get; set; }

        /// <summary>
        /// The QR bit is clear in a query and set in a response.
        /// </summary>
        public bool IsQuery { get; set; }

        public OperationCode OperationCode { get; set; }

        public bool IsAuthoritiveAnswer { get; set; }

        public bool IsTruncated { get; set; }

        public bool IsRecursionDesired { get; set; }

        public bool IsRecursionAllowed { get; set; }

        public bool IsAuthenticData { get; set; }

        public bool IsCheckingDisabled { get; set; }

        public ReturnCode ReturnCode { get; set; }

        /// <summary>
        /// Returns the message in wire format.
        /// </summary>
        public abstract byte[] Encode();

        protected ushort GetFlags()
        {
            int flags = (IsQuery ? 0 : 0x8000)
                | (((int)OperationCode & 0x0F) << 11)
                | (IsAuthoritiveAnswer ? 0x0400 : 0)
                | (IsTruncated ? 0x0200 : 0)
                | (IsRecursionDesired ? 0x0100 : 0)
                | (IsRecursionAllowed ? 0x0080 : 0)
                | (IsAuthenticData ? 0x0020 : 0)
                | (IsCheckingDisabled ? 0x0010 : 0)
                | ((int)ReturnCode & 0x0F);
            return (ushort)flags;
        }

        protected void SetFlags(ushort flags)
        {
            IsQuery = (flags & 0x8000) == 0;
            OperationCode = (OperationCode)((flags >> 11) & 0x0F);
            IsAuthoritiveAnswer = (flags & 0x0400) != 0;
            IsTruncated = (flags & 0x0200) != 0;
            IsRecursionDesired = (flags & 0x0100) != 0;
            IsRecursionAllowed = (flags & 0x0080) != 0;
            IsAuthenticData = (flags & 0x0020) != 0;
            IsCheckingDisabled = (flags & 0x0010) != 0;
            ReturnCode = (ReturnCode)(flags & 0x0F);
        }
    }
}
