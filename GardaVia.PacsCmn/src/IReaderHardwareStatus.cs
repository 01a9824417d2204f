namespace GardaVia.PacsCmn
{
    /// <summary>
    /// A reader's hardware status; it is the door hardware status seen from the reader.
    /// </summary>
    public interface IReaderHardwareStatus : IDoorHardwareStatus
    {
    }
}
