using System;
using Newtonsoft.Json;

namespace GardaVia.CCure
{
    /// <summary>
    /// Turns a JSON reply into an object of a type known only at run time.
    /// </summary>
    internal static class GenericClassConverter
    {
        internal static object ConvertJsonToClass(Type type, string json)
        {
            return JsonConvert.DeserializeObject(json, type);
        }
    }
}
