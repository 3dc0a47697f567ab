/*
 * Names HTTP authentication schemes, plus None and Unknown values.
 */
namespace Com.Evdanor.Evdanor_transfer.Network
{
    public enum HttpAuthType
    {
        None,
        Basic,
        Digest,
        Ntlm,
        Kerberos,
        Unknown
    }
}
