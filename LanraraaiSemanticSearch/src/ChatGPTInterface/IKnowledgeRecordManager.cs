/*
 * Stores a file's text as knowledge records with their embeddings.
 */
using DAL_DuckDB;

namespace ChatGPTInterface
{
    public interface IKnowledgeRecordManager
    {
        Task<ResultOrException<int>> AddRecordAndEmbeddingOnly(int fileId, string text, double overlapPercentage, int maxTokenLength);
    }
}
