/*
 * Builds the login request that is POSTed to Authenticate/Login. Callers set the credential and
 * client properties first. The sender then reads GetFormData for the form body and GetQueryParams,
 * which is always empty, for the URL. The date, paging and search members of the postable contract
 * throw, so only the two methods can be used.
 */
using GardaVia.Attributes;
using System;
using System.Collections.Generic;

namespace GardaVia.CCure
{
    [RestApiCommand(BaseUrl = LoginRequest.URI, HttpVerb = "POST")]

    class LoginRequest : ICCurePostableObject
    {
        /// <summary>
        /// A const, because the RestApiCommand attribute above uses it and attribute arguments must
        /// be compile-time constants.
        /// </summary>
        internal const string URI = "Authenticate/Login";

        public String UserName { get; set; }
        public String Password { get; set; }
        public string ClientName { get; set; }
        public string ClientVersion { get; set; }
        public string ClientID { get; set; }

        DateTime ICCurePostableObject.FromDate { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        DateTime ICCurePostableObject.ToDate { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        int ICCurePostableObject.PageSize { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        int ICCurePostableObject.PageNumber { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        string ICCurePostableObject.SearchType => throw new NotImplementedException();
        string ICCurePostableObject.MessageType => throw new NotImplementedException();

        /// <summary>
        /// Keys are added in a fixed order, and properties left unset go in as null values.
        /// </summary>
        public List<KeyValuePair<string, string>> GetFormData()
        {
            List<KeyValuePair<string, string>> pValues = new List<KeyValuePair<string, string>>();

            pValues.Add(new KeyValuePair<string, string>("UserName", this.UserName));
            pValues.Add(new KeyValuePair<string, string>("Password", this.Password));
            pValues.Add(new KeyValuePair<string, string>("ClientName", this.ClientName));
            pValues.Add(new KeyValuePair<string, string>("ClientVersion", this.ClientVersion));
            pValues.Add(new KeyValuePair<string, string>("ClientID", this.ClientID));

            /*** Empty params. Need to be here for authentication ***/
            pValues.Add(new KeyValuePair<string, string>("Uuid", String.Empty));
            pValues.Add(new KeyValuePair<string, string>("Culture", String.Empty));
            /*********************************************************/
            
            return pValues;
        }

        /// <summary>
        /// Returns a new empty dictionary, so the login sends nothing in the query string.
        /// </summary>
        public Dictionary<string, string> GetQueryParams()
        {
            return new Dictionary<string, string>();
        }
    }
}
