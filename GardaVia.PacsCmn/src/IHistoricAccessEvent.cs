namespace GardaVia.PacsCmn
{
    /// <summary>
    /// An access event read back from the system's history.
    /// </summary>
    public interface IHistoricAccessEvent : IAccessEvent
    {
    }
}
