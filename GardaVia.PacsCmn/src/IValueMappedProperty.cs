/*
 * An id paired with a display name.
 */
namespace GardaVia.PacsCmn
{
    public interface IValueMappedProperty
    {
        string ID { get; set; }
        string Name { get; set; }
    }
}
