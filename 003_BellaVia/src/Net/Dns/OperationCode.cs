namespace BellaVia.Net.Dns
{
    using System;

    ///<summary>
    ///
    ///    4.1.1. Header section format
    ///                                    1  1  1  1  1  1
    ///      0  1  2  3  4  5  6  7  8  9  0  1  2  3  4  5
    ///    Opcode
    ///    A four bit field that specifies kind of query in this
    ///    message.  This value is set by the originator of a query
    ///    and copied into the response.  The values are:
    ///    0               a standard query (QUERY)
    ///    1               an inverse query (IQUERY)
    ///    2               a server status request (STATUS)
    ///    3-15            reserved for future use
    ///    
    ///    OpCode            Name                     Reference
    ///     0                Query                    [RFC1035]
    ///     1                IQuery (Inverse Query)   [RFC1035][RFC3425]
    ///     2                Status                   [RFC1035]
    ///     3                Unassigned
    ///     4                Notify                   [RFC1996]
    ///     5                Update                   [RFC2136]
    ///    6-15              Unassigned
    ///</summary>
    public enum OperationCode : ushort
    {
        /// <summary>
        /// Values sit in a four-bit header field, so only 0 through 15 can appear on the wire.
        /// </summary>
        Query = 0,
        /// <summary>
        /// (Inverse Query)
        /// </summary>
        [Obsolete]
        InverseQuery = 1,
        Status = 2,
        /// <summary>
        /// Three is unassigned, hence the gap; casting raw header bits can still give values with
        /// no member here.
        /// </summary>
        Notify = 4,
        Update = 5,
    }
}
