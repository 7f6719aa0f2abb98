/*
 * Reads the text of a Word document for indexing. ExtractText reads the file once and keeps its
 * text; GetWholeDocumentText hands it back. A .docx is read through the Open XML SDK, paragraph by
 * paragraph. A .doc (Word 97-2003) is a compound file: its WordDocument stream starts with the
 * File Information Block (FIB), which locates the piece table (Clx) in the 0Table or 1Table
 * stream; each piece maps a run of character positions to 8-bit (compressed) or UTF-16 text in
 * the WordDocument stream. Only the main document text is returned, in both formats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using OpenMcdf;

namespace Lanrara.ai.SemanticSearch
{
    public class WordDocumentTextExtractor
    {
        private string _wholeDocumentText = string.Empty;

        /// <summary>
        /// Reads the text of a .docx or .doc file, to be fetched with GetWholeDocumentText. Any
        /// other extension, an encrypted or damaged file throws.
        /// </summary>
        public void ExtractText(string filePath)
        {
            switch (Path.GetExtension(filePath).ToLowerInvariant())
            {
                case ".docx":
                    _wholeDocumentText = ExtractDocxText(filePath);
                    break;
                case ".doc":
                    _wholeDocumentText = ExtractDocText(filePath);
                    break;
                default:
                    throw new NotSupportedException("Not a Word document: " + filePath);
            }
        }

        /// <summary>
        /// The text read by the last ExtractText call, one line per paragraph.
        /// </summary>
        public string GetWholeDocumentText()
        {
            return _wholeDocumentText;
        }

        private static string ExtractDocxText(string filePath)
        {
            using (WordprocessingDocument document = WordprocessingDocument.Open(filePath, false))
            {
                Body body = document.MainDocumentPart?.Document?.Body;
                if (body == null)
                {
                    return string.Empty;
                }

                var text = new StringBuilder();
                foreach (Paragraph paragraph in body.Descendants<Paragraph>())
                {
                    // Runs of a paragraph nested in this one (text boxes) are read with their own.
                    foreach (Run run in paragraph.Descendants<Run>().Where(r => r.Ancestors<Paragraph>().First() == paragraph))
                    {
                        foreach (var element in run.ChildElements)
                        {
                            if (element is Text t)
                                text.Append(t.Text);
                            else if (element is TabChar)
                                text.Append('\t');
                            else if (element is Break || element is CarriageReturn)
                                text.AppendLine();
                        }
                    }
                    text.AppendLine();
                }
                return text.ToString().TrimEnd();
            }
        }

        private static string ExtractDocText(string filePath)
        {
            using (RootStorage root = RootStorage.OpenRead(filePath))
            {
                byte[] wordDocument = ReadStream(root, "WordDocument");

                // FibBase: wIdent, then the flags word at 0x0A.
                if (wordDocument.Length < 32 || BitConverter.ToUInt16(wordDocument, 0) != 0xA5EC)
                    throw new InvalidDataException("Not a Word 97-2003 document: " + filePath);
                ushort flags = BitConverter.ToUInt16(wordDocument, 0x0A);
                if ((flags & 0x0100) != 0)
                    throw new NotSupportedException("The document is encrypted: " + filePath);
                byte[] table = ReadStream(root, (flags & 0x0200) != 0 ? "1Table" : "0Table");

                // FibRgW97 (csw shorts), FibRgLw97 (cslw longs; ccpText is the fourth), then
                // FibRgFcLcb (cbRgFcLcb fc/lcb pairs; fcClx/lcbClx is pair 33).
                int position = 32;
                int csw = BitConverter.ToUInt16(wordDocument, position);
                position += 2 + csw * 2;
                int cslw = BitConverter.ToUInt16(wordDocument, position);
                int ccpText = BitConverter.ToInt32(wordDocument, position + 2 + 3 * 4);
                position += 2 + cslw * 4;
                int cbRgFcLcb = BitConverter.ToUInt16(wordDocument, position);
                if (cbRgFcLcb <= 33)
                    throw new InvalidDataException("The FIB holds no piece table: " + filePath);
                int fcClx = BitConverter.ToInt32(wordDocument, position + 2 + 33 * 8);
                int lcbClx = BitConverter.ToInt32(wordDocument, position + 2 + 33 * 8 + 4);

                var text = new StringBuilder(ccpText);
                foreach (var piece in ReadPieces(table, fcClx, lcbClx))
                {
                    int cpStart = piece.CpStart;
                    int cpEnd = Math.Min(piece.CpEnd, ccpText);
                    for (int cp = cpStart; cp < cpEnd; cp++)
                    {
                        int i = cp - cpStart;
                        if (piece.Compressed)
                            text.Append(CompressedChar(wordDocument[piece.Offset + i]));
                        else
                            text.Append((char)BitConverter.ToUInt16(wordDocument, piece.Offset + i * 2));
                    }
                }
                return CleanDocText(text.ToString());
            }
        }

        private struct Piece
        {
            public int CpStart;
            public int CpEnd;
            public int Offset;
            public bool Compressed;
        }

        /// <summary>
        /// The Clx: any Prc entries (0x01, cbGrpprl, grpprl) before the Pcdt (0x02, lcb, PlcPcd).
        /// PlcPcd holds n + 1 character positions, then n 8-byte Pcds whose bytes 2-5 are the
        /// FcCompressed: bit 30 set means 8-bit text at fc / 2, clear means UTF-16 text at fc.
        /// </summary>
        private static IEnumerable<Piece> ReadPieces(byte[] table, int fcClx, int lcbClx)
        {
            int position = fcClx;
            int end = fcClx + lcbClx;
            while (position < end && table[position] == 0x01)
            {
                position += 3 + BitConverter.ToInt16(table, position + 1);
            }
            if (position >= end || table[position] != 0x02)
                throw new InvalidDataException("The document's piece table is damaged.");

            int lcb = BitConverter.ToInt32(table, position + 1);
            int plcPcd = position + 5;
            int count = (lcb - 4) / 12;
            for (int k = 0; k < count; k++)
            {
                uint fc = BitConverter.ToUInt32(table, plcPcd + (count + 1) * 4 + k * 8 + 2);
                bool compressed = (fc & 0x40000000) != 0;
                fc &= 0x3FFFFFFF;
                yield return new Piece
                {
                    CpStart = BitConverter.ToInt32(table, plcPcd + k * 4),
                    CpEnd = BitConverter.ToInt32(table, plcPcd + (k + 1) * 4),
                    Offset = (int)(compressed ? fc / 2 : fc),
                    Compressed = compressed
                };
            }
        }

        // Compressed text is 8-bit, with the bytes 0x82-0x9F that Windows-1252 assigns mapped to
        // their Unicode characters.
        private static readonly Dictionary<byte, char> CompressedExceptions = new Dictionary<byte, char>
        {
            { 0x82, '\u201A' }, { 0x83, '\u0192' }, { 0x84, '\u201E' }, { 0x85, '\u2026' },
            { 0x86, '\u2020' }, { 0x87, '\u2021' }, { 0x88, '\u02C6' }, { 0x89, '\u2030' },
            { 0x8A, '\u0160' }, { 0x8B, '\u2039' }, { 0x8C, '\u0152' }, { 0x91, '\u2018' },
            { 0x92, '\u2019' }, { 0x93, '\u201C' }, { 0x94, '\u201D' }, { 0x95, '\u2022' },
            { 0x96, '\u2013' }, { 0x97, '\u2014' }, { 0x98, '\u02DC' }, { 0x99, '\u2122' },
            { 0x9A, '\u0161' }, { 0x9B, '\u203A' }, { 0x9C, '\u0153' }, { 0x9F, '\u0178' }
        };

        private static char CompressedChar(byte b)
        {
            return CompressedExceptions.TryGetValue(b, out char c) ? c : (char)b;
        }

        /// <summary>
        /// Turns Word's special characters into plain text: paragraph marks, line, page and
        /// column breaks become line ends, cell marks tabs, a non-breaking hyphen a hyphen; field
        /// instructions (between 0x13 and 0x14) are dropped while field results stay; other
        /// control characters (object anchors, optional hyphens) are dropped.
        /// </summary>
        private static string CleanDocText(string raw)
        {
            var text = new StringBuilder(raw.Length);
            var fields = new Stack<bool>();   // true while inside a field's instruction part
            foreach (char c in raw)
            {
                switch (c)
                {
                    case '\x13':
                        fields.Push(true);
                        continue;
                    case '\x14':
                        if (fields.Count > 0) { fields.Pop(); fields.Push(false); }
                        continue;
                    case '\x15':
                        if (fields.Count > 0) fields.Pop();
                        continue;
                }
                if (fields.Count > 0 && fields.Peek())
                    continue;

                switch (c)
                {
                    case '\r':
                    case '\x0B':
                    case '\x0C':
                    case '\x0E':
                        text.AppendLine();
                        break;
                    case '\x07':
                    case '\t':
                        text.Append('\t');
                        break;
                    case '\x1E':
                        text.Append('-');
                        break;
                    default:
                        if (c >= ' ')
                            text.Append(c);
                        break;
                }
            }
            return text.ToString().TrimEnd();
        }

        private static byte[] ReadStream(RootStorage root, string name)
        {
            if (!root.TryOpenStream(name, out CfbStream stream))
                throw new InvalidDataException("The document has no " + name + " stream.");
            using (stream)
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
