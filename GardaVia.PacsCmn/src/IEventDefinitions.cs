namespace GardaVia.PacsCmn
{
    /// <summary>
    /// The alarm raised with an event; each vendor supplies its own.
    /// </summary>
    public interface IAlarm
    {
    }

    /// <summary>
    /// The type of an event; each vendor supplies its own.
    /// </summary>
    public interface IEventType
    {
    }

    /// <summary>
    /// The subtype of an event; each vendor supplies its own.
    /// </summary>
    public interface IEventSubtypeDefinition
    {
    }
}
