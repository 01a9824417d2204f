namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// The session that the event bridge hub methods (ModifySubscription, ConnectionHeartbeat) act
    /// for.
    /// </summary>
    public class OaConnectionInfo
    {
        public string ApplicationId { get; set; }
        public string SessionToken { get; set; }
    }
}
