/*
 * Describes one field as a serializable object: the snake_case properties hold the field's raw
 * metadata, and the PascalCase IFieldProperty members read and write through them, so both names
 * see the same value. Some interface members are derived from that data (AllowsNull, ReadOnly),
 * and others return fixed values (PageName, DropdownClassName); all four ignore assignment.
 */
using GardaVia.PacsCmn;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using GardaVia.PacsCmn.Attributes;

namespace GardaVia.LnlOpenAccess
{
    [Serializable]
    public class OpenAccessProperty: IFieldProperty
    {
        public Dictionary<int, string> possible_values { get; set; }
        public FieldAccessType access { get; set; }
        public DisplayAttributes display_attributes { get; set; }
        public string display_name { get; set; }
        public bool is_key { get; set; }
        public bool is_required { get; set; }
        public int max_length { get; set; }
        public string type { get; set; }
        public string default_value { get; set; }

        public object Value { get; set; }
        public bool AddIfNotFound { get; set; }

        [ApiField("name")]
        public string PropertyName { get; set; }

        /// <summary>
        /// Reads back as the text stored in type. Setting it converts the value with ToString, so a
        /// null value throws NullReferenceException, and typeof(int) comes back as the string
        /// "System.Int32".
        /// </summary>
        public object PropertyType {
            get {
                return type;
            }
            set {
                type = value.ToString();
            }
        }

        public int MaxLength { 
            get {
                return this.max_length;
            }
            set {
                this.max_length = value;
            }
        }
        public bool Required { 
            get {
                return is_required;
            }
            set {
                is_required= value;
            }
        }
        /// <summary>
        /// Always returns an empty string, and the setter discards what it is given.
        /// </summary>
        public string PageName { 
            get { return ""; }
            set { }
        }

        /// <summary>
        /// Always the inverse of is_required. Assignments are dropped, so change Required instead.
        /// </summary>
        public bool AllowsNull {
            get {
                return !is_required; 
            }
            set {
            }
        }
        public string DropdownClassName
        {
            get
            {
                return string.Empty;
            }
            set
            {

            }
        }
        /// <summary>
        /// True only when access equals FieldAccessType.Read. Assignments are ignored.
        /// </summary>
        public bool ReadOnly {
            get
            {
                return this.access == FieldAccessType.Read;
            }
            set { }
        }
        /// <summary>
        /// Stored as text, so setting 5 keeps "5" and the getter returns the string, not the int.
        /// Null stays null.
        /// </summary>
        public object DefaultValue
        {
            get
            {
                return default_value;
            }
            set
            {
                default_value = value != null ? value.ToString() : null;
            }
        }
        public string DisplayName
        {
            get
            {
                return display_name;
            }
            set
            {
                display_name = value;
            }
        }
        /// <summary>
        /// Returns the same dictionary instance as possible_values, so changes made through either
        /// property are shared.
        /// </summary>
        public Dictionary<int, string> PossibleValues
        {
            get
            {
                return possible_values;
            }
            set
            {
                possible_values = value;
            }
        }
        public bool IsKey
        {
            get
            {
                return is_key;
            }
            set
            {
                is_key = value;
            }
        }
    }
}
