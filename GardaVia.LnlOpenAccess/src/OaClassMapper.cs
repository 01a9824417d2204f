/*
 * Resolves a type to a concrete type among the executing assembly's exported types: a concrete
 * type comes back as is, an interface maps to a type assignable to it, and an abstract class maps
 * by the name LnlClass.GetLnlClass gives it.
 */
using System;
using System.Linq;
using System.Reflection;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    static public class OaClassMapper
    {
        static public Type GetPacsInterfaceImplementationType(Type interfaceType)
        {
            if (!interfaceType.IsInterface && !interfaceType.IsAbstract)
            {
                return interfaceType;
            }

            if (interfaceType.IsInterface)
            {
                var types = Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetExportedTypes();
                // The first match in the returned order wins; with no match the result is null.
                var type = types
                    .Where(t => interfaceType.IsAssignableFrom(t))
                    .FirstOrDefault();
                return type;
            }

            var typesInMemberAssembly = Assembly.Load(Assembly.GetExecutingAssembly().FullName).GetExportedTypes();
            var className = LnlClass.GetLnlClass(interfaceType);
            var typeOfClass = typesInMemberAssembly
                .Where(t => t.Name == className)
                .FirstOrDefault();
            return typeOfClass;
        }
    }
}
