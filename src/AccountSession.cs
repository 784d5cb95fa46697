namespace HzTools {
    /// <summary>
    /// The service's answer to a sign-in; the token is sent as a Bearer header afterwards.
    /// </summary>
    internal sealed class AccountSession {
        public string Token { get; set; }
    }
}
