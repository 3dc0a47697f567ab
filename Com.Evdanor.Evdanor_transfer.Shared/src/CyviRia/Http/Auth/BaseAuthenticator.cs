namespace CyviRia.Http.Auth
{
    /// <summary>
    /// One HTTP authentication scheme, answering the server's challenges round after round
    /// </summary>
    public abstract class BaseAuthenticator
    {
        /// <summary>
        /// Value of the answer header for the server's challenge header
        /// </summary>
        /// <param name="challenge">Value of the server's challenge header, "" when it sent none</param>
        /// <returns>The answer, or null when the scheme has nothing more to send (the server refused it)</returns>
        public abstract string Answer(string challenge);
    }
}
