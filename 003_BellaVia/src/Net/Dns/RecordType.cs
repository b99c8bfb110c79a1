namespace BellaVia.Net.Dns
{
    /// <summary>
    /// The TYPE of a question or resource record. Any 16-bit value read from the wire is kept, so
    /// records of types not listed here pass through unchanged. Ns, CName, Soa, Ptr, Mx and Srv
    /// carry names in their data.
    /// </summary>
    public enum RecordType : ushort
    {
        A = 1,
        Ns = 2,
        CName = 5,
        Soa = 6,
        Ptr = 12,
        Mx = 15,
        Aaaa = 28,
        Srv = 33,
        Opt = 41
    }
}
