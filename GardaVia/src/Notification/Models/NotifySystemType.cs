namespace GardaVia.Notification.Models
{
    /// <summary>
    /// Kind of system being monitored.
    /// </summary>
    public enum NotifySystemType
    {
        Pacs, ///< Upstream Pacs System
        Database, ///< A SQL database or something similar
        HttpApi, ///< A REST api somewhere
        Signalr ///< Signalr endpoint
    }
}
