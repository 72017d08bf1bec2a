namespace Shared.Client.Resources
{
    /// <summary>
    /// The messages for one way of signing in.
    /// </summary>
    public class AuthenticationDisplayMessages
    {
        public AuthenticationDisplayMessages(string authenticationFailed)
        {
            AuthenticationFailed = authenticationFailed;
        }

        public string AuthenticationFailed { get; }
    }
}
