// Replacement of the Toxy document parser library's plain-text parser: only the members that
// LanraraaiSemanticSearch (DocIndexerForm) calls — ParserContext(path),
// ParserFactory.CreateText(context) and ITextParser.Parse(), which returns the file's text.
using System;
using System.IO;

namespace Toxy
{
    /// <summary>The file a parser reads.</summary>
    public class ParserContext
    {
        public ParserContext(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>A parser that returns a document's whole text.</summary>
    public interface ITextParser
    {
        string Parse();
    }

    public static class ParserFactory
    {
        /// <summary>A text parser for the context's file (plain text).</summary>
        public static ITextParser CreateText(ParserContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            return new PlainTextParser(context);
        }
    }

    /// <summary>Reads a plain-text file; the encoding comes from its byte-order mark, else UTF-8.</summary>
    public class PlainTextParser : ITextParser
    {
        private readonly ParserContext _context;

        public PlainTextParser(ParserContext context)
        {
            _context = context;
        }

        public string Parse()
        {
            return File.ReadAllText(_context.Path);
        }
    }
}
