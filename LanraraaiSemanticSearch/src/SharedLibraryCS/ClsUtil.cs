/*
 * Text clean-up helpers used before text is embedded.
 */
using System.Text.RegularExpressions;

namespace SharedLibraryCS
{
    public static class ClsUtil
    {
        /// <summary>
        /// Drops control and other non-printable characters, keeping line breaks and tabs.
        /// </summary>
        public static string RemoveNonPrintableCharacters(string text)
        {
            return text == null ? null : Regex.Replace(text, @"[\p{C}-[\r\n\t]]", "");
        }

        /// <summary>
        /// Collapses each run of two or more spaces into one.
        /// </summary>
        public static string ReplaceMmultipleSpacesWithSingleSpace(string text)
        {
            return text == null ? null : Regex.Replace(text, @" {2,}", " ");
        }
    }
}
