using System;
using System.Configuration;

namespace GardaVia.Configuration
{
    /// <summary>
    /// Inididual settings for a field to map
    /// </summary>
    public class FieldMappingConfigElement : ConfigurationElement
    {
        /// <summary>
        /// Indicates if the field is unique and can be used to determine if we need to insert OR update
        /// </summary>
        [ConfigurationProperty("IsKeyField")]
        public bool IsKeyField
        {
            // None of these properties have setters, so mappings are defined only in the
            // configuration file. Convert.ToBoolean returns false for null.
            get
            {
                return Convert.ToBoolean(this["IsKeyField"]);
            }
        }

        /// <summary>
        /// Name of field in the source object
        /// </summary>
        [ConfigurationProperty("SourceField")]
        public string SourceField
        {
            get
            {
                return this["SourceField"] as string;
            }
        }

        /// <summary>
        /// Alias for source field for mapping purposes in the configuration file. Use this if you need to have two mappings with the same 'SourceField'.
        /// </summary>
        [ConfigurationProperty("SourceAlias", IsKey = true)]
        public string SourceAlias
        {
            // Falls back to SourceField when the alias is empty or blank. For example, SourceField
            // "Email" with no alias is keyed as "Email", so a second Email mapping needs an alias
            // such as "Email2".
            get
            {
                if (!string.IsNullOrWhiteSpace(this["SourceAlias"] as string))
                {
                    return this["SourceAlias"] as string;
                }

                return this["SourceField"] as string;
            }
        }

        /// <summary>
        /// Data type of the source field
        /// </summary>
        [ConfigurationProperty("SourceDataType")]
        public SourceDataTypes SourceDataType
        {
            get
            {
                // Direct cast to SourceDataTypes. A stored value of another type throws
                // InvalidCastException.
                return (SourceDataTypes)this["SourceDataType"];
            }
        }

        /// <summary>
        /// Category object of the field we are mapping TO
        /// </summary>
        [ConfigurationProperty("OnGuardClass")]
        public OnGuardClasses OnGuardClass
        {
            get
            {
                // Direct cast to OnGuardClasses. A stored value of another type throws
                // InvalidCastException.
                return (OnGuardClasses)this["OnGuardClass"];
            }
        }

        /// <summary>
        /// Name of the field we are mapping TO
        /// </summary>
        [ConfigurationProperty("OnGuardField")]
        public string OnGuardField
        {
            get
            {
                return this["OnGuardField"] as string;
            }
        }

        /// <summary>
        /// Indicates if a new record is to be added if the <see cref="OnGuardField"/> is not found
        /// </summary>
        [ConfigurationProperty("AddIfNotFound")]
        public bool? AddIfNotFound
        {
            get
            {
                return Convert.ToBoolean(this["AddIfNotFound"]);
            }
        }

        /// <summary>
        /// Allow Truncate of value if source value exceeds length of target field
        /// </summary>
        [ConfigurationProperty("AllowTruncate")]
        public bool AllowTruncate
        {
            get
            {
                return Convert.ToBoolean(this["AllowTruncate"]);
            }
        }

        /// <summary>
        /// Clears field if null value is provided from source
        /// </summary>
        [ConfigurationProperty("ClearNullValue")]
        public bool ClearNullValue
        {
            get
            {
                return Convert.ToBoolean(this["ClearNullValue"]);
            }
        }

        /// <summary>
        /// String representation of this object
        /// </summary>
        public override string ToString()
        {
            return string.Format(string.Format("Source Field: [{0}] Source Data Type: [{1}] OnGuard Class: [{2}] OnGuard Field: [{3}] AddIFNotFound: [{4}] AllowTruncate: [{5}]", SourceField, SourceDataType, OnGuardClass, OnGuardField, AddIfNotFound, AllowTruncate));
        }
    }
}
