namespace GardaVia.PacsCmn.Attributes
{
    using System;

    /// <summary>
    /// Names the server field that a property maps to, where it differs from the property name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ApiField : Attribute
    {
        public ApiField(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
