namespace Microsoft.Whos.Xml
{
	using System;

	/// <summary>
	/// Thrown when the input of a NonXmlDataReader cannot be parsed. LineNumber is the number of
	/// input lines read when the fault was found.
	/// </summary>
	public class ParsingException : Exception
	{
		public ParsingException(string message, int lineNumber)
			: base(message)
		{
			LineNumber = lineNumber;
		}

		public int LineNumber { get; private set; }
	}
}
