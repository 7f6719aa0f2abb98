/*
 * One source record of an answer: its title and text and the file it came from. DisplayText is
 * what the main window's source list shows.
 */
namespace ChatGPTInterface
{
    public class KnowledgeRecordBasicContent
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string DisplayText => FileName + " - " + Title;
    }
}
