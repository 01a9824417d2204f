using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace GardaVia
{
    /// <summary>
    /// Reads single values from the zenlerel.settings JSON file; the file is read again on every
    /// call and nothing is cached.
    /// </summary>
    public static class ZenlerelSettings
    {
        public const string _FileName = "zenlerel.settings";
        /*The setting file is in JSON object format.
         * The format is as such :
         * {
         *  "SettingKeyName" : <type which string parsing can parse. i.e. int, bool, string, etc> ,
         *  ...
         * }
         */
          

        public static bool ContainsKey(string key)
        {
            // Checks only the application folder, while TryGet also falls back to the Zenlerel
            // folder under CommonApplicationData, so the two can give different answers.
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _FileName);
            JObject retObj = new JObject();
            if(File.Exists(fileName))
            {
                retObj = JObject.Parse(File.ReadAllText(fileName));
            }
            return retObj.ContainsKey(key);
        }
        /// <summary>
        /// Prefers the file in the application folder and uses the CommonApplicationData copy only
        /// when the first file is missing. False means no file or no key; bad JSON or a value that
        /// cannot convert to T throws.
        /// </summary>
        public static bool TryGet<T>(string key, out T value)
        {
            value = default(T);
            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _FileName);
            if (!File.Exists(fileName))
            {
                fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenlerel", _FileName);
            }
            if (!File.Exists(fileName))
            {
                return false;
            }
            JObject retObj = new JObject();
            if(File.Exists(fileName))
            {
                retObj = JObject.Parse(File.ReadAllText(fileName));
            }
            if(retObj.ContainsKey(key))
            {
                // Value<T> converts the JSON token, so a "5" string can come back as an int 5.
                value = retObj[key].Value<T>();
                return true;
            }
            return false;
        }

    }
}
