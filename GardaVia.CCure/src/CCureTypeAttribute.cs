/*
 * Class-level attribute that carries a name and a short name; GetAttribute reads it only from the
 * type itself, not from base classes, and returns null when the type doesn't carry it.
 */
using System;

namespace GardaVia.CCure
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class CCureTypeAttribute : Attribute
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public CCureTypeAttribute(string name, string shortName = "")
        {
            Name = name;
            // A null or empty short name falls back to the name, so ("Personnel") gives ShortName
            // "Personnel".
            if (!string.IsNullOrEmpty(shortName))
                ShortName = shortName;
            else
                ShortName = name;
        }
        public static CCureTypeAttribute GetAttribute(Type typeObj)
        {
            var attribList = (CCureTypeAttribute[])typeObj.GetCustomAttributes(typeof(CCureTypeAttribute), false);
            if (attribList == null || attribList.Length == 0)
                return null;
            else
                return attribList[0];
        }
    }
}
