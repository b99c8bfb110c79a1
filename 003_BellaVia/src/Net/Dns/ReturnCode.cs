namespace BellaVia.Net.Dns
{
    /// <summary>
    /// The RCODE of a message header (RFC 1035, 4.1.1). It is a four-bit field, so values read
    /// from the wire that have no member here can still be held.
    /// </summary>
    public enum ReturnCode : ushort
    {
        NoError = 0,
        FormatError = 1,
        ServerFailure = 2,
        NxDomain = 3,
        NotImplemented = 4,
        Refused = 5
    }
}
