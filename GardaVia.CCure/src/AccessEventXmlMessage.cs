/*
 * Describes the XML shape of an access event's LogMessage payload so that XmlSerializer can read
 * it; AccessEvent reads Direction, CHUID, StateCode and RejectCode from it. Properties without
 * attributes map to child elements of the same name. Those marked XmlAttribute map to attributes,
 * and those marked XmlText take the element's text content. Values pass through the fields
 * unchanged, with no checks.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace GardaVia.CCure;

/// <summary>
/// Binds to a root element named LogMessage in no namespace; any other root name makes Deserialize
/// throw.
/// </summary>
[Serializable()]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
[XmlRoot(ElementName = "LogMessage", Namespace = "", IsNullable = false)]
public class AccessEventXmlMessage
{
	/// <summary>
	/// Each missing child element leaves its field null, and AccessEvent relies on a null Direction
	/// meaning the default direction.
	/// </summary>
	private LogMessageDirection directionField;

	private LogMessageCHUID cHUIDField;

	private string stateCodeField;

	private string admitCodeField;

	private LogMessagePrimaryObjectName primaryObjectNameField;

	private LogMessageSecondaryObjectName secondaryObjectNameField;

	private LogMessage_TO_ _TO_Field;

	/// <summary>
	/// Read from an attribute on the LogMessage element itself, not from a child element.
	/// </summary>
	private string ftField;

	/// <summary>
	/// Maps to a child element of the same name. When that element is absent the value stays null,
	/// so the unknown-card test in AccessEvent is false.
	/// </summary>
	public string RejectCode { get; set; }

	/// <remarks/>
	public LogMessageDirection Direction
	{
		get
		{
			return this.directionField;
		}
		set
		{
			this.directionField = value;
		}
	}

	/// <remarks/>
	public LogMessageCHUID CHUID
	{
		get
		{
			return this.cHUIDField;
		}
		set
		{
			this.cHUIDField = value;
		}
	}

	/// <remarks/>
	public string StateCode
	{
		get
		{
			return this.stateCodeField;
		}
		set
		{
			this.stateCodeField = value;
		}
	}

	/// <remarks/>
	public string AdmitCode
	{
		get
		{
			return this.admitCodeField;
		}
		set
		{
			this.admitCodeField = value;
		}
	}

	/// <remarks/>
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

	/// <remarks/>
	public LogMessageSecondaryObjectName SecondaryObjectName
	{
		get
		{
			return this.secondaryObjectNameField;
		}
		set
		{
			this.secondaryObjectNameField = value;
		}
	}

	/// <remarks/>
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

	/// <remarks/>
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

/// <remarks/>
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public class LogMessageDirection
{

	/// <summary>
	/// The three byte attributes accept only 0 to 255, and any value out of range or not numeric
	/// fails deserialization of the whole message. The element text goes to Value, which
	/// AccessEvent parses as an AccessDirection name.
	/// </summary>
	private byte tField;

	private byte oField;

	private byte coField;

	private string valueField;

	/// <remarks/>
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

	/// <remarks/>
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

	/// <remarks/>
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

	/// <remarks/>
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

/// <remarks/>
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public class LogMessageCHUID
{

	/// <summary>
	/// Card is a long read from a child element, and a CHUID element without one keeps the default
	/// 0.
	/// </summary>
	private long cardField;

	/// <remarks/>
	public long Card
	{
		get
		{
			return this.cardField;
		}
		set
		{
			this.cardField = value;
		}
	}
}

/// <remarks/>
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public class LogMessagePrimaryObjectName
{

	/// <summary>
	/// Same attribute-and-text layout as the direction element, with the name text landing in
	/// Value.
	/// </summary>
	private byte tField;

	private byte oField;

	private byte coField;

	private string valueField;

	/// <remarks/>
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

	/// <remarks/>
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

	/// <remarks/>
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

	/// <remarks/>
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

/// <remarks/>
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public class LogMessageSecondaryObjectName
{

	/// <summary>
	/// Mirrors the primary name type for the secondary name element.
	/// </summary>
	private byte tField;

	private byte oField;

	private byte coField;

	private string valueField;

	/// <remarks/>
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

	/// <remarks/>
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

	/// <remarks/>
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

	/// <remarks/>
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

/// <remarks/>
[System.SerializableAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
public class LogMessage_TO_
{

	/// <summary>
	/// Here to and or are string attributes while the text content is a byte, so text outside 0 to
	/// 255 fails the parse. The @ prefix only lets or serve as an identifier; the XML attribute
	/// name stays or.
	/// </summary>
	private string toField;

	private string orField;

	private byte valueField;

	/// <remarks/>
	[System.Xml.Serialization.XmlAttributeAttribute()]
	public string to
	{
		get
		{
			return this.toField;
		}
		set
		{
			this.toField = value;
		}
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlAttributeAttribute()]
	public string @or
	{
		get
		{
			return this.orField;
		}
		set
		{
			this.orField = value;
		}
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTextAttribute()]
	public byte Value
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
