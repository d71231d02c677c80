namespace Microsoft.Whos.Xml
{
	using System;
	using System.Collections.Specialized;
	using System.Xml;

	/// <summary>
	/// One node that a NonXmlDataReader subclass hands to the reader: its name, type, attributes
	/// in order and value.
	/// </summary>
	public class IsolatedXmlNode
	{
		public IsolatedXmlNode(string name, XmlNodeType nodeType)
			: this(name, nodeType, false)
		{
		}

		public IsolatedXmlNode(string name, XmlNodeType nodeType, bool isEmptyElement)
		{
			Name = name;
			NodeType = nodeType;
			IsEmptyElement = isEmptyElement;
			Attributes = new NameValueCollection(StringComparer.Ordinal);
		}

		public string Name { get; private set; }
		public XmlNodeType NodeType { get; private set; }
		public bool IsEmptyElement { get; private set; }
		public NameValueCollection Attributes { get; private set; }
		public string Value { get; set; }
	}
}
