namespace Microsoft.Whos.Xml
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Xml;

	/// <summary>
	/// Serves line-based text as XML. The subclass reads the input lines and returns one node at
	/// a time from GetNextNode. The state passed to it is "NonXmlDataReaderStartState" at first,
	/// then the name of the last node returned, or "/"+name after an end element. A null node
	/// ends the innermost open element, or the document when none is open.
	/// </summary>
	public abstract class NonXmlDataReader : XmlReader
	{
		const string _startState = "NonXmlDataReaderStartState";

		static readonly NameValueCollection _noAttributes = new NameValueCollection();

		readonly XmlNameTable _nameTable = new NameTable();
		readonly Stack<IsolatedXmlNode> _openElements = new Stack<IsolatedXmlNode>();
		readonly Stack<string> _returnedLines = new Stack<string>();
		TextReader _input;
		int _lineNumber;
		string _state = _startState;
		ReadState _readState = ReadState.Initial;
		IsolatedXmlNode _node;
		bool _isEndElement;
		int _depth;
		int _attributeIndex = -1;
		bool _onAttributeValue;

		/// <summary>
		/// The encoding is taken from a UTF-8 or UTF-16 byte-order mark, else UTF-8 is assumed.
		/// </summary>
		protected void Initialize(Stream input)
		{
			_input = new StreamReader(input, true);
		}

		protected void Initialize(string url)
		{
			Initialize(File.OpenRead(url));
		}

		protected abstract IsolatedXmlNode GetNextNode(string currentState);

		/// <summary>
		/// Returns the next input line, or null at the end of the input.
		/// </summary>
		protected string DequeueInputLine()
		{
			if (_returnedLines.Count > 0)
			{
				return _returnedLines.Pop();
			}
			string line = _input.ReadLine();
			if (line != null)
			{
				_lineNumber++;
			}
			return line;
		}

		/// <summary>
		/// Puts a line back, so that the next DequeueInputLine returns it.
		/// </summary>
		protected void EnqueueInputLine(string line)
		{
			_returnedLines.Push(line);
		}

		/// <summary>
		/// The number of lines read from the input; a line put back is not counted again.
		/// </summary>
		protected int LineNumber
		{
			get { return _lineNumber; }
		}

		public override bool Read()
		{
			if (_readState != ReadState.Initial && _readState != ReadState.Interactive)
			{
				return false;
			}
			MoveToElement();
			IsolatedXmlNode node = GetNextNode(_state);
			if (node == null)
			{
				if (_openElements.Count == 0)
				{
					_node = null;
					_readState = ReadState.EndOfFile;
					return false;
				}
				_node = _openElements.Pop();
				_isEndElement = true;
				_state = "/" + _node.Name;
			}
			else
			{
				_node = node;
				_isEndElement = false;
				_state = node.Name;
			}
			_depth = _openElements.Count;
			if (this.NodeType == XmlNodeType.Element && !_node.IsEmptyElement)
			{
				_openElements.Push(_node);
			}
			_readState = ReadState.Interactive;
			return true;
		}

		public override XmlNodeType NodeType
		{
			get
			{
				if (_node == null)
				{
					return XmlNodeType.None;
				}
				if (_onAttributeValue)
				{
					return XmlNodeType.Text;
				}
				if (_attributeIndex >= 0)
				{
					return XmlNodeType.Attribute;
				}
				return _isEndElement ? XmlNodeType.EndElement : _node.NodeType;
			}
		}

		public override string LocalName
		{
			get
			{
				switch (this.NodeType)
				{
					case XmlNodeType.Attribute:
						return _nameTable.Add(Attributes.GetKey(_attributeIndex));
					case XmlNodeType.Element:
					case XmlNodeType.EndElement:
						return _nameTable.Add(_node.Name);
					default:
						return String.Empty;
				}
			}
		}

		public override string Value
		{
			get
			{
				if (_attributeIndex >= 0)
				{
					return Attributes.Get(_attributeIndex);
				}
				if (_node == null || _node.Value == null || _node.NodeType == XmlNodeType.Element)
				{
					return String.Empty;
				}
				return _node.Value;
			}
		}

		public override int Depth
		{
			get { return _depth + (_attributeIndex >= 0 ? 1 : 0) + (_onAttributeValue ? 1 : 0); }
		}

		public override bool IsEmptyElement
		{
			get { return this.NodeType == XmlNodeType.Element && _node.IsEmptyElement; }
		}

		public override int AttributeCount
		{
			get { return Attributes.Count; }
		}

		// The attributes of the current element, or none on other nodes.
		NameValueCollection Attributes
		{
			get { return _node == null || _isEndElement ? _noAttributes : _node.Attributes; }
		}

		public override string GetAttribute(int i)
		{
			return Attributes.Get(i);
		}

		public override string GetAttribute(string name)
		{
			return Attributes.Get(name);
		}

		public override string GetAttribute(string name, string namespaceURI)
		{
			return String.IsNullOrEmpty(namespaceURI) ? GetAttribute(name) : null;
		}

		public override bool MoveToAttribute(string name)
		{
			for (int i = 0; i < Attributes.Count; i++)
			{
				if (Attributes.GetKey(i) == name)
				{
					_attributeIndex = i;
					_onAttributeValue = false;
					return true;
				}
			}
			return false;
		}

		public override bool MoveToAttribute(string name, string ns)
		{
			return String.IsNullOrEmpty(ns) && MoveToAttribute(name);
		}

		public override bool MoveToFirstAttribute()
		{
			MoveToElement();
			return MoveToNextAttribute();
		}

		public override bool MoveToNextAttribute()
		{
			if (_attributeIndex + 1 >= Attributes.Count)
			{
				return false;
			}
			_attributeIndex++;
			_onAttributeValue = false;
			return true;
		}

		public override bool MoveToElement()
		{
			bool moved = _attributeIndex >= 0;
			_attributeIndex = -1;
			_onAttributeValue = false;
			return moved;
		}

		public override bool ReadAttributeValue()
		{
			if (_attributeIndex < 0 || _onAttributeValue)
			{
				return false;
			}
			_onAttributeValue = true;
			return true;
		}

		public override bool EOF
		{
			get { return _readState == ReadState.EndOfFile; }
		}

		public override ReadState ReadState
		{
			get { return _readState; }
		}

		public override void Close()
		{
			if (_input != null)
			{
				_input.Dispose();
			}
			_node = null;
			_readState = ReadState.Closed;
		}

		public override XmlNameTable NameTable
		{
			get { return _nameTable; }
		}

		public override string NamespaceURI
		{
			get { return String.Empty; }
		}

		public override string Prefix
		{
			get { return String.Empty; }
		}

		public override string BaseURI
		{
			get { return String.Empty; }
		}

		public override string LookupNamespace(string prefix)
		{
			return null;
		}

		public override void ResolveEntity()
		{
			throw new InvalidOperationException("The reader has no entity references.");
		}
	}
}
