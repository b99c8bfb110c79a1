/*
 * Defines a callback type that takes no arguments and returns nothing.
 */
namespace BellaVia.Net.Dns
{
    public delegate void DnsEventHandler();
}
