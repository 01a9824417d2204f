/*
 * Holds one operator record fetched through the GetAllWithCriteria GET command, with CCureType
 * giving the full type name and the short name Operator. The class only stores values. Every
 * value-typed property is nullable, so a field missing from a record stays null instead of
 * becoming 0, false or a default date.
 */
using GardaVia.Attributes;
using System;

namespace GardaVia.CCure.ObjectModel
{
    [RestApiCommand(BaseUrl = "Objects/GetAllWithCriteria", HttpVerb = "GET")]
    [CCureType("SoftwareHouse.CrossFire.Common.Objects.Operator", ShortName = "Operator")]
    public class Operator: CCureBaseObject
    {
        public int? ObjectID { get; set; }
        public string Description { get; set; }
        public bool? Enabled { get; set; }
        public string GUID { get; set; }
        public int? LastModifiedByID { get; set; }
        public DateTime? LastModifiedTime { get; set; }
        public string Name { get; set; }
        public bool? Protected { get; set; }
        public string WindowsPrincipal { get; set; }
        public bool? Template { get; set; }
        public string Signature { get; set; }
        public int? LoggedState { get; set; }
        public int? PartitionID { get; set; }
        public string EmailAddress { get; set; }
        public int? WebRoleViewID { get; set; }
        public bool? PasswordChanged { get; set; }
        public bool? BasicAuthenticationAuthorized { get; set; }
        /// <summary>
        /// EncodedPassword and Salt are typed object, so whatever form the record gives them is
        /// kept without conversion.
        /// </summary>
        public object EncodedPassword { get; set; }
        public object Salt { get; set; }
        public string BasicUsername { get; set; }
        public string LayoutName { get; set; }
        public string LayoutGuid { get; set; }
        public bool? LockedOut { get; set; }
        public string ClassType { get; set; }
        public bool? DefaultRecord { get; set; }
        public int? TemplateID { get; set; }
        public int? ActiveTemplateID { get; set; }
        public bool? ActiveTemplate { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public int? ObjectSize { get; set; }
        public Id id { get; set; }
        public string[] PK { get; set; }
        public int? state { get; set; }
        public string appServer { get; set; }
        public string context { get; set; }
        public int? OperatorState { get; set; }
        /// <summary>
        /// AuthenticationTypeEnum and AuthenticationType are separate slots, one a number and one
        /// text, and nothing here keeps them in step.
        /// </summary>
        public int? AuthenticationTypeEnum { get; set; }
        public string AuthenticationType { get; set; }
    }
}
