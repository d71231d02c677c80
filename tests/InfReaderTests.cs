/*
 * These tests check that InfReader turns INF text into an inf/section/item/field XML shape,
 * whether it opens a path or wraps a stream. The expected string must come out the same through
 * XmlDocument, XPathDocument and XmlWriter.WriteNode. The helpers build inputs and collect the XML
 * as one string. Other tests cover byte-order marks with force, argument checks, ParsingException
 * line numbers, field splitting and line joining.
 */
namespace Microsoft.Whos.Shared.Xml.Tests
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Xml;
	using System.Xml.XPath;
	using Microsoft.Whos.Xml;
	using Xunit;

	public class InfReaderTests
	{
		/// <summary>
		/// The header comment and the blank line produce no nodes, the quotes around the Signature
		/// value are dropped, and the Desc value splits at its comma into two trimmed fields.
		/// </summary>
		const string _inf = "; header\r\n[Version]\r\nSignature=\"$Windows NT$\"\r\n\r\n[Strings]\r\nDesc = caf\u00e9, two\r\n";
		const string _xml = "<inf><section name=\"Version\"><item key=\"Signature\"><field>$Windows NT$</field></item></section>" +
			"<section name=\"Strings\"><item key=\"Desc\"><field>caf\u00e9</field><field>two</field></item></section></inf>";

		static Stream Input(string inf)
		{
			return new MemoryStream(Encoding.UTF8.GetBytes(inf));
		}

		/// <summary>
		/// Load disposes the reader it is given, so each call needs a new InfReader.
		/// </summary>
		static string Load(InfReader reader)
		{
			using (reader)
			{
				XmlDocument document = new XmlDocument();
				document.Load(reader);
				return document.OuterXml;
			}
		}

		static string Write(Action<XmlWriter> write)
		{
			StringBuilder xml = new StringBuilder();
			// Omitting the declaration keeps the output comparable with _xml, which has none.
			using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				write(writer);
			}
			return xml.ToString();
		}

		static string TempFile(byte[] bytes)
		{
			string path = Path.GetTempFileName();
			File.WriteAllBytes(path, bytes);
			return path;
		}

		[Fact]
		public void ReadsPathAndStreamAsXml()
		{
			string path = TempFile(Encoding.UTF8.GetBytes(_inf));
			Assert.Equal(_xml, Load(new InfReader(path)));
			File.Delete(path);
			Assert.Equal(_xml, Load(new InfReader(Input(_inf))));
			Assert.Equal(_xml, Write(writer => new XPathDocument(new InfReader(Input(_inf))).CreateNavigator().WriteSubtree(writer)));
			Assert.Equal(_xml, Write(writer => writer.WriteNode(new InfReader(Input(_inf)), true)));
		}

		[Fact]
		public void ForceReadsInputWithAndWithoutByteOrderMark()
		{
			string path = TempFile(Encoding.UTF8.GetBytes(_inf));
			Assert.Equal(_xml, Load(new InfReader(path, true)));
			File.Delete(path);
			// The UTF-16 input starts with its byte-order mark, so it is expected to decode the
			// same with and without force.
			byte[] unicode = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(_inf)).ToArray();
			Assert.Equal(_xml, Load(new InfReader(new MemoryStream(unicode), true)));
			Assert.Equal(_xml, Load(new InfReader(new MemoryStream(unicode))));
			Assert.Throws<ArgumentNullException>(() => new InfReader((Stream)null, true));
			Assert.Throws<ArgumentNullException>(() => new InfReader((string)null, true));
			Assert.Throws<ArgumentException>(() => new InfReader(String.Empty, true));
		}

		[Fact]
		public void MalformedInfThrowsParsingExceptionWithLineNumber()
		{
			ParsingException e = Assert.Throws<ParsingException>(() => Load(new InfReader(Input("; no section\r\na=1\r\n"))));
			Assert.Equal("No sections were found.", e.Message);
			// Two lines were read, the whole input, before the missing section was reported.
			Assert.Equal(2, e.LineNumber);
			e = Assert.Throws<ParsingException>(() => Load(new InfReader(Input("[A]\r\nx=1\r\n[B\r\ny=2\r\n"))));
			// The unclosed "[B" is on the third line read.
			Assert.Equal(3, e.LineNumber);
		}

		[Fact]
		public void FieldsFollowQuotesCommentsAndTheFirstKeyAssignment()
		{
			// Quoted text keeps ";", "=" and ",", and a doubled quote becomes one. Only the first
			// "=" splits off a key, a line without one gives an item with no key, and "e = ,"
			// gives two empty fields.
			string inf = "[S]\r\na = \"q ; = , \"\"x\"\"\" , b  c  ; comment\r\nk=v=w\r\nnokey1, nokey2\r\np = C:\\dir\\file\r\ne = ,\r\n";
			Assert.Equal("<inf><section name=\"S\"><item key=\"a\"><field>q ; = , \"x\"</field><field>b  c</field></item>" +
				"<item key=\"k\"><field>v=w</field></item><item><field>nokey1</field><field>nokey2</field></item>" +
				"<item key=\"p\"><field>C:\\dir\\file</field></item><item key=\"e\"><field></field><field></field></item></section></inf>",
				Load(new InfReader(Input(inf))));
		}

		[Fact]
		public void LinesFollowSectionsContinuationsAndTheEndOfFileCharacter()
		{
			// A trailing backslash joins the next line without its leading spaces, and a comment
			// line joined this way adds nothing. The \x1A character ends the input, so z=3 and
			// section C never appear.
			string inf = "junk\r\n; comment\r\n[A] ; c\r\nx=1\r\n[B]\r\nCopy = a \\\r\n  b\r\nCopy2 = one\\\r\n, two\r\n" +
				"Copy3 = a\\\r\n\\\r\nb\r\nCopy4 = x\\\r\n; c\r\ny=2\x1Az=3\r\n[C]\r\nw=4\r\n";
			Assert.Equal("<inf><section name=\"A\"><item key=\"x\"><field>1</field></item></section><section name=\"B\">" +
				"<item key=\"Copy\"><field>ab</field></item><item key=\"Copy2\"><field>one</field><field>two</field></item>" +
				"<item key=\"Copy3\"><field>ab</field></item><item key=\"Copy4\"><field>x</field></item><item key=\"y\"><field>2</field></item></section></inf>",
				Load(new InfReader(Input(inf))));
		}
	}
}
