namespace GardaVia.PacsCmn.Attributes
{
    using System;
    using System.Linq;

    /// <summary>
    /// Names the server class (type_name) that a model class maps to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LnlClass : Attribute
    {
        public string Name { get; set; }

        /// <summary>
        /// A class without the attribute maps to its own name.
        /// </summary>
        public static string GetLnlClass(Type t)
        {
            return t.GetCustomAttributes(typeof(LnlClass), true).OfType<LnlClass>().FirstOrDefault()?.Name ?? t.Name;
        }
    }
}
