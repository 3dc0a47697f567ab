/*
 * Proxy modes that can be chosen in the interface, from no proxy through SOCKS5.
 */
namespace Com.Evdanor.Evdanor_transfer.Interface.ViewModel
{
    public enum ProxyTypeInterface 
    { 
        None,
        Pac,
        Redirection,
        Http,
        Https,
        Socks4,
        Socks4A,
        Socks5
    };
}
