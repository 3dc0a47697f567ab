/*
 * Names proxy kinds, from None and Pac through HTTP and SOCKS variants.
 */
namespace Com.Evdanor.Evdanor_transfer.Network
{
    public enum ProxyType
    {
        None,
        Pac,
        Redirect,
        Http,
        Https,
        Socks4,
        Socks4A,
        Socks5
    }
}
