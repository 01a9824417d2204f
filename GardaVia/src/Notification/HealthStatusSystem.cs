namespace GardaVia.Notification
{
    using Models;

    /// <summary>
    /// A client system's online state, as published to the manager's observers.
    /// </summary>
    public class HealthStatusSystem
    {
        public HealthStatusSystem(string name, NotifySystemType systemType, bool online)
        {
            Name = name;
            SystemType = systemType;
            Online = online;
        }

        public string Name { get; }
        public NotifySystemType SystemType { get; }
        public bool Online { get; }
    }
}
