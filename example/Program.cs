namespace Microsoft.Whos.Shared.Xml.Example
{
	using System;
	using System.Xml;
	using Microsoft.Whos.Xml;

	/// <summary>
	/// Reads the INF file named by the first argument and writes it to standard output as XML. A
	/// second argument "force" reads input without a byte-order mark as the system code page.
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			bool force = args.Length > 1 && args[1] == "force";
			try
			{
				using (InfReader reader = new InfReader(args[0], force))
				using (XmlWriter writer = XmlWriter.Create(Console.Out, new XmlWriterSettings { Indent = true }))
				{
					writer.WriteNode(reader, true);
				}
			}
			catch (ParsingException e)
			{
				Console.Error.WriteLine("Line " + e.LineNumber + ": " + e.Message);
				return 1;
			}
			Console.WriteLine();
			return 0;
		}
	}
}
