/*
 * Reads the text of a live journal notification by parsing its XML payload. XmlMessage writes the
 * notification's XmlMessage string into a memory stream and deserializes it with XmlSerializer
 * into JournalXmlMessage. The text of that object's Message element then becomes Description and
 * EventText. JournalXmlMessage and LogMessageMessage describe the expected XML: a LogMessage root
 * with child elements and an ft attribute, and a Message element with byte attributes and text
 * content.
 */
using GardaVia.PacsCmn;
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace GardaVia.CCure
{
    public class JournalGenericEvent : LiveJournalEvent
    {
        /// <summary>
        /// Each instance builds its own serializer for the LogMessage root type.
        /// </summary>
        XmlSerializer _serializer = new XmlSerializer(typeof(JournalXmlMessage));
        private JournalXmlMessage _message = null;

        public JournalXmlMessage XmlMessage
        {
            get
            {
                // When _message is null, the XML is parsed from Notification.XmlMessage.
                // Notification comes from the base event and must be set before this is read.
                if (this._message == null)
                {
                    using (MemoryStream mem = new MemoryStream())
                    using (StreamWriter writer = new StreamWriter(mem))
                    {
                        writer.Write(this.Notification.XmlMessage);
                        // The writer buffers its output, so without Flush the stream could still
                        // be empty when parsing starts.
                        writer.Flush();
                        // Writing leaves the position at the end, so without this rewind the
                        // reader would see no data.
                        mem.Position = 0;
                        // Deserialize throws InvalidOperationException when the XML is malformed
                        // or its root is not LogMessage in no namespace.
                        return _serializer.Deserialize(mem) as JournalXmlMessage;
                    }
                }
                else
                {
                    return _message;
                }
            }
        }

        /// <summary>
        /// Overrides the base Description, so IEvent.Description also gives the message text;
        /// throws if the XML has no Message element. Setting it does nothing.
        /// </summary>
        public override string Description { get => XmlMessage.Message.Value; set { } }
        /// <summary>
        /// Returns the same text as Description; the setter discards the value.
        /// </summary>
        public string EventText { get => Description; set { } }

        public JournalGenericEvent() : base()
        {

        }
    }

    //// NOTE: Generated code may require at least .NET Framework 4.5 or .NET Core/Standard 2.0.
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "LogMessage", Namespace = "", IsNullable = false)]
    public class JournalXmlMessage
    {
        /// <summary>
        /// These are the backing fields of the XML shape. XmlSerializer fills them through the
        /// public properties, taking child elements by property name and ft as an attribute.
        /// </summary>
        private string methodCodeField;
        private LogMessageMessage messageField;
        private LogMessagePrimaryObjectName primaryObjectNameField;

        /// <summary>
        /// Maps the child element literally named _TO_.
        /// </summary>
        private LogMessage_TO_ _TO_Field;

        private string ftField;

        public string MethodCode
        {
            get
            {
                return this.methodCodeField;
            }
            set
            {
                this.methodCodeField = value;
            }
        }

        public LogMessageMessage Message
        {
            get
            {
                return this.messageField;
            }
            set
            {
                this.messageField = value;
            }
        }

        public LogMessagePrimaryObjectName PrimaryObjectName
        {
            get
            {
                return this.primaryObjectNameField;
            }
            set
            {
                this.primaryObjectNameField = value;
            }
        }

        public LogMessage_TO_ _TO_
        {
            get
            {
                return this._TO_Field;
            }
            set
            {
                this._TO_Field = value;
            }
        }

        /// <summary>
        /// ft is read from an attribute on the LogMessage root, not from a child element.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ft
        {
            get
            {
                return this.ftField;
            }
            set
            {
                this.ftField = value;
            }
        }
    }
    /// <summary>
    /// Gives the shape of the Message element. t, o and co are byte attributes, so non-numeric
    /// values or values outside 0 to 255 make deserialization fail. The element's text goes to
    /// Value.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class LogMessageMessage
    {
        private byte tField;
        private byte oField;

        private byte coField;

        private string valueField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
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

        [System.Xml.Serialization.XmlAttributeAttribute()]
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

        [System.Xml.Serialization.XmlAttributeAttribute()]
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
        /// XmlText puts the element's inner text here, and this is the value Description returns.
        /// </summary>
        [System.Xml.Serialization.XmlTextAttribute()]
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
