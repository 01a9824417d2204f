/*
 * Carries the web service and application server version strings returned by a GET on
 * Generic/Versions, read from camel-case JSON members.
 */
using Newtonsoft.Json;
using GardaVia.Attributes;
using System;
using System.Collections.Generic;

namespace GardaVia.CCure
{
    [RestApiCommand(BaseUrl = "Generic/Versions", HttpVerb = "GET")]
    public class CCureVersion : PacsCmn.IAccessControlBaseObject
    {
        [JsonProperty ("webServiceVersion")] public string WebServiceVersion { get; set; }
        [JsonProperty("appServerVersion")] public string AppServerVersion { get; set; }

        public void Dispose()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Unlike CCureBaseObject, FieldProperties here is a plain auto-property. The class has no
        /// extension-data dictionary, so extra JSON members are dropped during deserialization.
        /// </summary>
        public List<PacsCmn.IFieldProperty> FieldProperties { get; set; }

        public void Validate()
        {
            throw new NotImplementedException();
        }

        public void SetKeyFieldsForNewObject(object newObj)
        {
            throw new NotImplementedException();
        }
    }
}
