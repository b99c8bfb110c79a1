namespace BellaVia.Net.Dns
{
    /// <summary>
    /// The CLASS of a question or resource record. An OPT record uses this field for its payload
    /// size, which is kept as it is.
    /// </summary>
    public enum RecordClass : ushort
    {
        INet = 1
    }
}
