using Newtonsoft.Json;

namespace GardaVia.LnlOpenAccess
{
    /// <summary>
    /// An event subscription as the event_subscriptions endpoint returns it; also sent back to the
    /// event bridge hub by ModifySubscription and ConnectionHeartbeat.
    /// </summary>
    public class EventSubscription
    {
        public int id { get; set; }
        public string description { get; set; }
        public string filter { get; set; }
        public bool is_durable { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
