/*
 * Defines the XmlSerializer mapping for a LogMessage document with no namespace. The root class
 * holds the method code, message, object type, state code, primary object name and a _TO_ element
 * as child elements, plus an ft attribute. Object type and state code share one shape: three byte
 * attributes t, o and co, with the element's text in Value. StatusChangeEvent deserializes
 * notification XML into this model and reads StateCode.Value.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace GardaVia.CCure
{
    /// <summary>
    /// Child elements are matched by property name, so renaming a property changes the element name
    /// that is expected. IsNullable = false means the root is never written as a nil element.
    /// </summary>
    [XmlRoot(ElementName = "LogMessage", Namespace = "", IsNullable = false)]
    [Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    public class StatusChangeXmlMessage
    {
        private string methodCodeField;
        private LogMessageMessage messageField;
        private LogMessageObjectType objectTypeField;
        private LogMessageStateCode stateCodeField;
        private LogMessagePrimaryObjectName primaryObjectNameField;
        private LogMessage_TO_ _TO_Field;
        private string ftField;

        public string MethodCode
        {
            get { return methodCodeField; }
            set { methodCodeField = value; }
        }
        public LogMessageMessage Message
        {
            get { return messageField; }
            set { messageField = value; }
        }
        public LogMessageObjectType ObjectType
        {
            get { return objectTypeField; }
            set { objectTypeField = value; }
        }
        public LogMessageStateCode StateCode
        {
            get { return stateCodeField; }
            set { stateCodeField = value; }
        }
        public LogMessagePrimaryObjectName PrimaryObjectName
        {
            get { return primaryObjectNameField; }
            set { primaryObjectNameField = value; }
        }

        public LogMessage_TO_ _TO_
        {
            get { return _TO_Field; }
            set { _TO_Field = value; }
        }

        /// <summary>
        /// ft is read from an attribute on the LogMessage element rather than from a child element,
        /// and it is kept as raw text.
        /// </summary>
        [XmlAttribute()]
        public string ft
        {
            get { return ftField; }
            set { ftField = value; }
        }
    }

    /// <summary>
    /// Same layout as LogMessageStateCode: the element's text becomes Value, and t, o and co come
    /// from attributes.
    /// </summary>
    [Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    public class LogMessageObjectType
    {

        private byte tField;

        private byte oField;

        private byte coField;

        private string valueField;

        /// <summary>
        /// Declared as byte, so the attribute must parse as a whole number from 0 to 255; any other
        /// value makes deserialization of the whole message fail. The same holds for o and co.
        /// </summary>
        [XmlAttribute()]
        public byte t
        {
            get
            {
                return this.tField;
            }
            set
            {
                this.tField = value;
            }
        }

        [XmlAttribute()]
        public byte o
        {
            get
            {
                return this.oField;
            }
            set
            {
                this.oField = value;
            }
        }

        [XmlAttribute()]
        public byte co
        {
            get
            {
                return this.coField;
            }
            set
            {
                this.coField = value;
            }
        }

        /// <summary>
        /// Value holds the element's text content. For example, an ObjectType element with
        /// attributes t="1" o="2" co="3" and text X gives t 1, o 2, co 3 and Value "X".
        /// </summary>
        [XmlText()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    /// <summary>
    /// StatusChangeEvent compares this Value against CommunicationsFailure and
    /// CommunicationsRestored, so the text must arrive spelled exactly that way to map to a known
    /// status.
    /// </summary>
    [Serializable()]
    [System.ComponentModel.DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    public class LogMessageStateCode
    {

        private byte tField;

        private byte oField;

        private byte coField;

        private string valueField;

        [XmlAttribute()]
        public byte t
        {
            get
            {
                return this.tField;
            }
            set
            {
                this.tField = value;
            }
        }

        [XmlAttribute()]
        public byte o
        {
            get
            {
                return this.oField;
            }
            set
            {
                this.oField = value;
            }
        }

        [XmlAttribute()]
        public byte co
        {
            get
            {
                return this.coField;
            }
            set
            {
                this.coField = value;
            }
        }

        /// <summary>
        /// Holds the state code element's text, which StatusChangeEvent passes through unchanged as
        /// EventText.
        /// </summary>
        [XmlText()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }
}
