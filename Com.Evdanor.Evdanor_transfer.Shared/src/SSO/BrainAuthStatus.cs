/*
 * Names authentication setup states, listed from NotConfigured to Configured.
 */
namespace Com.Evdanor.Evdanor_transfer.SSO
{
    public enum BrainAuthStatus
    {
        NotConfigured,
        WaitingForSsoOnboarding,
        GeneratingKeys,
        GeneratingCsr,
        Configured
    }
}
