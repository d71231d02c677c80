/*
 * Turns INF-style text into XML nodes: an inf root, a section element with a name attribute for
 * each [name] header, an item element with an optional key attribute for each entry line, and a
 * field element holding a text node for each comma-separated value. GetNextNode picks the next
 * node from the state string it is given, and the cases match element names and their "/" end
 * forms. It reads lines through ReadLineWithContent and splits each item line with
 * ParseSectionItem into the shared _fields list. Entry 0 of that list is the key, and the
 * remaining entries are taken one per field. A header line met while reading items is pushed back
 * with EnqueueInputLine so the section case reads it next.
 */
#define CODE_ANALYSIS

#pragma warning disable 1570, 1591

namespace Microsoft.Whos.Shared.Xml
{
	using System;
	using Microsoft.Whos.Xml;
	using System.Collections.Specialized;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Text;
	using System.Xml;

	/// <summary>
	/// Reader that exposes an INF file as XML, with key=value lines grouped under [section]
	/// headers.
	/// </summary>
	public class InfReader : NonXmlDataReader
	{
		const int _initialFieldBufferSize = 512;

		// Element attribute names.
		const string _attributeSectionName = "name";
		const string _attributeItemKey = "key";

		// Element names.
		const string _elementInf = "inf";
		const string _endElementInf = "/" + _elementInf;
		const string _elementSection = "section";
		const string _endElementSection = "/" + _elementSection;
		const string _elementItem = "item";
		const string _endElementItem = "/" + _elementItem;
		const string _elementField = "field";
		const string _endElementField = "/" + _elementField;
		// The name of the text element that contains the value of the field.
		const string _textField = "textField";

		// Other characters and items that have a special meaning to the parser.
		const char _carriageReturn = '\r';
		const char _comment = ';';
		const char _fieldSeparator = ',';
		const char _keyAssignment = '=';
		const char _lineContinuation = '\\';
		const char _quotation = '\"';
		const char _sectionNameEnd = ']';
		const char _sectionNameStart = '[';
		const char _endOfFile = '\x1A';
		const string _nullCharacter = "\0";

		public InfReader(Stream input)
			: this(input, false)
		{
		}

		/// <summary>
		/// When forceMissingByteOrderMarkToUnicode is set, the whole stream is read into memory and
		/// replaced by a re-encoded copy before Initialize(input) runs. Initialize() then creates
		/// the parsing state.
		/// </summary>
		public InfReader(Stream input, bool forceMissingByteOrderMarkToUnicode)
		{
			if (forceMissingByteOrderMarkToUnicode)
			{
				if (input == null)
				{
					throw new ArgumentNullException("input", "The stream cannot be null.");
				}
				// input.Length is used as the buffer size, so the stream must report a length.
				byte[] byteArray = new byte[input.Length];
				input.Read(byteArray, 0, byteArray.Length);
				input = ForceMissingBOMToUnicode(byteArray);
			}
			Initialize(input);

			Initialize();
		}

		public InfReader(string url)
			: this(url, false)
		{
		}

		/// <summary>
		/// Does the same as the stream constructor, but for a path. The file is opened and read
		/// here only when re-encoding is requested; otherwise the path goes straight to
		/// Initialize(url).
		/// </summary>
		public InfReader(string url, bool forceMissingByteOrderMarkToUnicode)
		{
			if (forceMissingByteOrderMarkToUnicode)
			{
				if (url == null)
				{
					throw new ArgumentNullException("url", "The URL cannot be null.");
				}
				if (url.Length == 0)
				{
					throw new ArgumentException("The URL cannot be an empty string.", "url");
				}
				byte[] byteArray;
				using (FileStream fileStream = File.OpenRead(url))
				{
					byteArray = new byte[fileStream.Length];
					fileStream.Read(byteArray, 0, byteArray.Length);
				}
				Initialize(ForceMissingBOMToUnicode(byteArray));
			}
			else
			{
				Initialize(url);
			}

			Initialize();
		}

		/// <summary>
		/// Creates the field buffer and field list that ParseSectionItem reuses for each item line,
		/// and adds every element and attribute name to the name table.
		/// </summary>
		void Initialize()
		{
			_fieldBuffer = new StringBuilder(_initialFieldBufferSize);
			_fields = new StringCollection();
			_foundFirstSection = false;

			this.NameTable.Add(_elementInf);
			this.NameTable.Add(_elementSection);
			this.NameTable.Add(_elementItem);
			this.NameTable.Add(_elementField);
			this.NameTable.Add(_attributeSectionName);
			this.NameTable.Add(_attributeItemKey);
		}

		/// <summary>
		/// The BOM arrays are field initializers, so they are already set when this runs from a
		/// constructor. Input with a UTF-8, UTF-16 LE or UTF-16 BE BOM is copied unchanged.
		/// Anything else is treated as the system default encoding and converted to UTF-16 LE with
		/// an FF FE prefix, so a 3-byte "a=b" becomes an 8-byte stream.
		/// </summary>
		MemoryStream ForceMissingBOMToUnicode(byte[] bytes)
		{
			bool forceUnicode = true;
			if (bytes.Length > 2 &&
				bytes[0] == this.Utf8Bom[0] && bytes[1] == this.Utf8Bom[1] && bytes[2] == this.Utf8Bom[2])
			{
				// UTF-8 BOM.
				forceUnicode = false;
			}
			else if (bytes.Length > 1)
			{
				if ((bytes[0] == this.UnicodeLEBom[0] && bytes[1] == this.UnicodeLEBom[1]) ||
					(bytes[0] == this.UnicodeBEBom[0] && bytes[1] == this.UnicodeBEBom[1]))
				{
					// Unicode LE BOM or Unicode BE BOM.
					forceUnicode = false;
				}
			}
			MemoryStream memoryStream;
			if (forceUnicode)
			{
				bytes = Encoding.Convert(Encoding.Default, Encoding.Unicode, bytes);
				memoryStream = new MemoryStream(bytes.Length + 2);
				memoryStream.WriteByte(this.UnicodeLEBom[0]);
				memoryStream.WriteByte(this.UnicodeLEBom[1]);
			}
			else
			{
				memoryStream = new MemoryStream(bytes.Length);
			}
			memoryStream.Write(bytes, 0, bytes.Length);
			// Rewinds so the reader starts at the BOM rather than at the end of the written data.
			memoryStream.Position = 0;
			return memoryStream;
		}

		protected override IsolatedXmlNode GetNextNode(string currentState)
		{
			string line;
			IsolatedXmlNode node = null;
			switch (currentState)
			{
				case "NonXmlDataReaderStartState":
					node = new IsolatedXmlNode(_elementInf, XmlNodeType.Element, false);
					break;

				case _elementInf:
				case _endElementSection:

					// Before the first header, lines are discarded until one starts with '['.
					// After that, the next content line is taken as a header, because the item
					// case pushes header lines back.
					if (_foundFirstSection)
					{
						line = ReadLineWithContent();
					}
					else
					{
						while ((line = ReadLineWithContent()) != null)
						{
							// Indexing [0] is valid because ReadLineWithContent returns only
							// non-empty lines or null.
							if (line[0] == _sectionNameStart)
							{
								_foundFirstSection = true;
								break;
							}
						}
					}

					// At end of input, node stays null, so no section is produced.
					if (line != null)
					{
						node = new IsolatedXmlNode(_elementSection, XmlNodeType.Element);
						node.Attributes.Add(_attributeSectionName, ParseSectionName(line));
					}
					break;

				case _elementSection:
				case _endElementItem:

					line = ReadLineWithContent();
					if (line != null)
					{
						if (line[0] == _sectionNameStart)
						{
							// A new section started.
							EnqueueInputLine(line);
						}
						else
						{
							// Rebuilds _fields. Entry 0 becomes the key, or null when the line has
							// no '=' before its first comma.
							ParseSectionItem(line);

							node = new IsolatedXmlNode(_elementItem, XmlNodeType.Element);
							if (_fields[0] != null)
							{
								node.Attributes.Add(_attributeItemKey, _fields[0]);
							}
							// Removes the key so the field states see only the values.
							_fields.RemoveAt(0);
						}
					}
					break;

				case _elementItem:
				case _endElementField:

					// One field element is emitted for each remaining value; when none are left,
					// node stays null.
					if (_fields.Count > 0)
					{
						node = new IsolatedXmlNode(_elementField, XmlNodeType.Element);
					}
					break;

				case _elementField:
					node = new IsolatedXmlNode(_textField, XmlNodeType.Text);
					node.Value = _fields[0];
					_fields.RemoveAt(0);
					break;

				case _endElementInf:
					// A file whose lines never include a '[' header is rejected when the root
					// ends.
					if (!_foundFirstSection)
					{
						throw new ParsingException("No sections were found.", LineNumber);
					}
					break;

				case _textField:
					// Do nothing.
					break;

				default:
					throw new ParsingException("Parser was in an unhandled state: " + currentState + ".", LineNumber);
			}

			return node;
		}

		[SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Microsoft.Whos.Xml.ParsingException.#ctor(System.String,System.Int32)")]
		string ParseSectionName(string line)
		{
			int sectionNameEndIndex = line.IndexOf(_sectionNameEnd);
			if (sectionNameEndIndex < 0)
			{
				throw new ParsingException("A section declaration was missing the ending section declaration character '" + _sectionNameEnd + "'.", this.LineNumber);
			}
			// Takes the text between the leading '[' and the first ']'. For "[Strings] ; c", the
			// ']' is at index 8, so Substring(1, 7) returns "Strings".
			return line.Substring(1, sectionNameEndIndex - 1);
		}

		/// <summary>
		/// Walks the line one character at a time and appends kept characters to _fieldBuffer.
		/// lastExtractedCharacterIndex marks the end of the last significant character, which drops
		/// trailing whitespace and a trailing backslash. For `Key = "a,b", c ; note` the fields
		/// become "Key", "a,b", "c". For "a, b" they become null, "a", "b".
		/// </summary>
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		void ParseSectionItem(string line)
		{
			int i = 0;
			int lastExtractedCharacterIndex = 0;
			bool parsingComplete = false;
			bool addField = false;
			bool extractCharacter = false;
			bool keyAssignmentOccurred = false;
			bool withinQuotes = false;

			// Clear the fields collection.
			_fields.Clear();

			while (!parsingComplete)
			{
				if (i < line.Length)
				{
					switch (line[i])
					{
						case _carriageReturn:
							break;

						case _quotation:
							if (withinQuotes)
							{
								// Inside quotes, a doubled quote keeps a single quote, so "a""b"
								// yields a"b.
								if (i + 1 < line.Length && line[i + 1] == _quotation)
								{
									// Escaped quotation.
									i++;
									extractCharacter = true;
									break;
								}

								// End of quote.
								withinQuotes = false;
							}
							else
							{
								withinQuotes = true;
								break;
							}
							break;

						case _fieldSeparator:
							if (withinQuotes)
							{
								extractCharacter = true;
								break;
							}

							// Add the field.
							addField = true;
							break;

						case _keyAssignment:
							if (withinQuotes)
							{
								extractCharacter = true;
								break;
							}

							// Only the first assignment ends the key.
							if (_fields.Count == 0)
							{
								keyAssignmentOccurred = true;
								addField = true;
								break;
							}
							extractCharacter = true;
							break;

						case _comment:
							if (withinQuotes)
							{
								extractCharacter = true;
								break;
							}

							// The rest of the line is a comment.
							parsingComplete = true;
							break;

						default:
							// Leading whitespace is skipped while the buffer is empty and outside
							// quotes. Later whitespace is kept but does not move
							// lastExtractedCharacterIndex.
							if (line[i] == _lineContinuation ||
								_fieldBuffer.Length > 0 ||
								withinQuotes || !Char.IsWhiteSpace(line[i]))
							{
								extractCharacter = true;
							}
							break;
					}
				}
				else
				{
					parsingComplete = true;
				}

				if (parsingComplete)
				{
					if (!withinQuotes)
					{
						string fieldBufferString = _fieldBuffer.ToString().TrimEnd();
						if (fieldBufferString.Length > lastExtractedCharacterIndex)
						{
							// A trailing backslash outside quotes continues the field onto the
							// next raw line. The buffer is cut back to its significant part and
							// parsing restarts at index 0. The continue skips i++, so the two
							// parts join with no space: "b \" followed by "c" gives "bc".
							if (fieldBufferString[fieldBufferString.Length - 1] == _lineContinuation)
							{
								fieldBufferString = fieldBufferString.Substring(0, lastExtractedCharacterIndex);
								_fieldBuffer.Length = 0;
								_fieldBuffer.Append(fieldBufferString);
								line = DequeueInputLine();
								if (line == null)
								{
									line = String.Empty;
								}
								else
								{
									line = line.Replace(_nullCharacter, " ");
									line = line.TrimStart();
								}
								// An empty or missing next line ends the continuation, and the
								// field is added as it stands.
								if (!String.IsNullOrEmpty(line))
								{
									i = 0;
									parsingComplete = false;
									continue;
								}
							}
						}
					}
					addField = true;
				}

				if (extractCharacter)
				{
					_fieldBuffer.Append(line[i]);
					if (withinQuotes || (line[i] != _lineContinuation && !Char.IsWhiteSpace(line[i])))
					{
						lastExtractedCharacterIndex = _fieldBuffer.Length;
					}
					extractCharacter = false;
				}

				if (addField)
				{
					// The null placeholder keeps the key slot at index 0 when no '=' came before
					// the first field.
					if (_fields.Count == 0 && !keyAssignmentOccurred)
					{
						// Add null key value.
						_fields.Add(null);
					}
					_fields.Add(_fieldBuffer.ToString().Substring(0, lastExtractedCharacterIndex));
					addField = false;
					lastExtractedCharacterIndex = 0;
					_fieldBuffer.Length = 0;
				}

				i++;
			}
		}

		/// <summary>
		/// Reads an input line that is not empty and does not contain comments or whitespace.
		/// </summary>
		string ReadLineWithContent()
		{
			int index;
			string line;

			// Each line has NUL characters changed to spaces and is left-trimmed. A 0x1A character
			// cuts the line at that point and drains every remaining input line, so later calls
			// return null. Empty lines and lines starting with ';' are skipped.
			while ((line = DequeueInputLine()) != null)
			{
				line = line.Replace(_nullCharacter, " ");
				line = line.TrimStart();
				index = line.IndexOf(_endOfFile);
				if (index > -1)
				{
					// We've hit the end of the file; stop reading input.
					line = line.Substring(0, index);
					while (DequeueInputLine() != null) ;
				}
				if (line.Length > 0 && line[0] != _comment)
				{
					break;
				}
			}
			return line;
		}

		readonly byte[] Utf8Bom = { 0xEF, 0xBB, 0xBF };
		readonly byte[] UnicodeLEBom = { 0xFF, 0xFE };
		readonly byte[] UnicodeBEBom = { 0xFE, 0xFF };

		/// <summary>
		/// Accumulates the current field's characters; it is reused and cleared after each field.
		/// </summary>
		StringBuilder _fieldBuffer;
		/// <summary>
		/// Holds the key slot at index 0 and then the values of the current item. GetNextNode
		/// empties it from the front.
		/// </summary>
		StringCollection _fields;
		/// <summary>
		/// Set once the first '[' header is seen; it changes how headers are read and whether the
		/// end of the root throws.
		/// </summary>
		bool _foundFirstSection;
	}
}
