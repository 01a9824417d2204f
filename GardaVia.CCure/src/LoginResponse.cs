namespace GardaVia.CCure
{
    /// <summary>
    /// Reply to a login request: the session id goes back in the session-id header and the token
    /// in the token query parameter of every later call.
    /// </summary>
    public class LoginResponse
    {
        public string SessionId { get; set; }

        public string Token { get; set; }
    }
}
