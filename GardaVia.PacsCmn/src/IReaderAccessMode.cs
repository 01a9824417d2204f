namespace GardaVia.PacsCmn
{
    /// <summary>
    /// A reader's access mode; it is the door access mode seen from the reader.
    /// </summary>
    public interface IReaderAccessMode : IDoorAccessMode
    {
    }
}
