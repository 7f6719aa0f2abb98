// Test helper: writes small Word documents for the indexing tests — a .docx through the Open XML
// SDK, and a Word 97-2003 .doc built by hand (a compound file holding a minimal FIB, the text and
// a one-piece table) through OpenMcdf.
using System;
using System.IO;
using System.Linq;
using System.Text;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

using OpenMcdf;

namespace ProgramTests
{
    public static class TestDocuments
    {
        /// <summary>A .docx with one paragraph per line of text.</summary>
        public static void WriteDocx(string path, string text)
        {
            using (var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
            {
                var body = new W.Body(text.Split('\n').Select(line =>
                    new W.Paragraph(new W.Run(new W.Text(line.TrimEnd('\r')) { Space = SpaceProcessingModeValues.Preserve }))));
                document.AddMainDocumentPart().Document = new W.Document(body);
            }
        }

        /// <summary>
        /// A .doc with one paragraph per line of text, stored as 8-bit (compressed) text when every
        /// character is ASCII, else as UTF-16.
        /// </summary>
        public static void WriteDoc(string path, string text)
        {
            string chars = string.Join("\r", text.Replace("\r\n", "\n").Split('\n')) + "\r";
            bool compressed = chars.All(c => c < 0x80);
            byte[] textBytes = compressed ? Encoding.ASCII.GetBytes(chars) : Encoding.Unicode.GetBytes(chars);

            const int textOffset = 1024;
            var wordDocument = new byte[textOffset + textBytes.Length];
            void Put(int offset, int value, int size) => Array.Copy(BitConverter.GetBytes(value), 0, wordDocument, offset, size);
            Put(0x00, 0xA5EC, 2);              // wIdent
            Put(0x02, 0x00C1, 2);              // nFib (Word 97)
            Put(0x0A, 0x0200, 2);              // fWhichTblStm: the table stream is 1Table
            Put(0x0C, 0x00BF, 2);              // nFibBack
            Put(32, 14, 2);                    // csw, then FibRgW97
            Put(62, 22, 2);                    // cslw, then FibRgLw97
            Put(64, wordDocument.Length, 4);   // cbMac
            Put(76, chars.Length, 4);          // ccpText
            Put(152, 0x5D, 2);                 // cbRgFcLcb, then FibRgFcLcb97
            Put(154 + 33 * 8 + 4, 21, 4);      // lcbClx (fcClx stays 0)
            Array.Copy(textBytes, 0, wordDocument, textOffset, textBytes.Length);

            // Clx: a Pcdt holding a PlcPcd with CPs 0 and ccpText and one Pcd.
            var table = new byte[21];
            table[0] = 0x02;
            Array.Copy(BitConverter.GetBytes(16), 0, table, 1, 4);
            Array.Copy(BitConverter.GetBytes(chars.Length), 0, table, 9, 4);
            Array.Copy(BitConverter.GetBytes(compressed ? (textOffset * 2) | 0x40000000 : textOffset), 0, table, 15, 4);

            using (var root = RootStorage.Create(path, OpenMcdf.Version.V3, StorageModeFlags.None))
            {
                using (var stream = root.CreateStream("WordDocument"))
                    stream.Write(wordDocument, 0, wordDocument.Length);
                using (var stream = root.CreateStream("1Table"))
                    stream.Write(table, 0, table.Length);
            }
        }
    }
}
