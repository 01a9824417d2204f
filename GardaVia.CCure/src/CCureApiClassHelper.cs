/*
 * Reflection helpers: one finds the first public type in this assembly that can be assigned to a
 * given interface, and the other reads a type's own attributes of one kind.
 */
using System;
using System.Linq;
using System.Reflection;

namespace GardaVia.CCure
{
    internal static class CCureApiClassHelper
    {
        internal static Type GetPacsInterfaceImplementationType(Type interfaceType)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Type[] exportedTypes = assembly.GetExportedTypes();

            // A type is assignable to itself, so an exported interface can match itself here; with
            // no match at all, the interface is returned.
            var implementationType = exportedTypes.FirstOrDefault(interfaceType.IsAssignableFrom);

            return implementationType ?? interfaceType;
        }

        internal static object[] GetCustomAttributes(Type objType, Type attribType = null)
        {
            if (attribType == null)
                return null;
            else
                return objType.GetCustomAttributes(attribType, false);
        }
    }
}
