using GardaVia.PacsCmn;

namespace GardaVia.CCure
{
    /// <summary>
    /// A value from a list given as id and name, such as a credential's status or type.
    /// </summary>
    public class CCureValueMappedProperty : IValueMappedProperty
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
