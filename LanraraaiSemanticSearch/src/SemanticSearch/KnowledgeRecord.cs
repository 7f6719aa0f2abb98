/*
 * A stored text chunk of an indexed file, as handed to CreateNewDB_Tool*.ModifyRecord (which
 * reads none of its members).
 */
namespace SemanticSearch
{
    public class KnowledgeRecord
    {
    }
}
