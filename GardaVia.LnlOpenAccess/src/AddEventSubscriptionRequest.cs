namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// Body of POST event_subscriptions.
    /// </summary>
    public class AddEventSubscriptionRequest
    {
        public string description { get; set; }
        public string filter { get; set; }
        public bool is_durable { get; set; }
    }
}
