namespace CyviRia.Http.Auth.NTLM
{
    /// <summary>
    /// MessageType field of the three NTLM messages
    /// </summary>
    public enum NTLM_MESSAGE_TYPE : uint
    {
        NEGOTIATE = 1,
        CHALLENGE = 2,
        AUTHENTICATE = 3
    }
}
