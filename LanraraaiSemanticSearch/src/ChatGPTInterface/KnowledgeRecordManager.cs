/*
 * Turns a file's text into knowledge records: the text is split into chunks of at most
 * maxTokenLength GPT tokens (cl100k_base), each chunk starting with the last overlapPercentage of
 * the chunk before it; every chunk's embedding comes from the embeddings endpoint, and the chunk is
 * stored with it under the file's id.
 */
using DAL_DuckDB;
using SharpToken;

namespace ChatGPTInterface
{
    public class KnowledgeRecordManager : IKnowledgeRecordManager
    {
        private static readonly Lazy<GptEncoding> _encoding = new Lazy<GptEncoding>(() => GptEncoding.GetEncoding("cl100k_base"));

        private readonly string _MY_OPEN_AI_API_KEY;
        private readonly string _embeddingsURL;
        private readonly string _embeddingsModel;
        private readonly string _defaultConnection;

        public KnowledgeRecordManager(string MY_OPEN_AI_API_KEY, string embeddingsURL, string embeddingsModel, string defaultConnection)
        {
            _MY_OPEN_AI_API_KEY = MY_OPEN_AI_API_KEY;
            _embeddingsURL = embeddingsURL;
            _embeddingsModel = embeddingsModel;
            _defaultConnection = defaultConnection;
        }

        /// <summary>
        /// Result holds the number of records stored; on failure Exception is set and the records
        /// stored before it stay.
        /// </summary>
        public async Task<ResultOrException<int>> AddRecordAndEmbeddingOnly(int fileId, string text, double overlapPercentage, int maxTokenLength)
        {
            try
            {
                var dataManager = new DuckDBDataManager<object>(_defaultConnection);
                int count = 0;
                foreach (var (chunk, tokens) in SplitIntoChunks(text, overlapPercentage, maxTokenLength))
                {
                    float[] embedding = await OpenAIRequests.GetEmbeddingAsync(_embeddingsURL, _embeddingsModel, _MY_OPEN_AI_API_KEY, chunk);
                    dataManager.Insert_KnowledgeRecord(fileId, MakeTitle(chunk), chunk, tokens, embedding);
                    count++;
                }
                return new ResultOrException<int> { Result = count };
            }
            catch (Exception ex)
            {
                return new ResultOrException<int> { Exception = ex };
            }
        }

        /// <summary>
        /// Chunks of at most maxTokenLength tokens; each after the first starts with the last
        /// (maxTokenLength * overlapPercentage) tokens of the one before.
        /// </summary>
        private static List<(string chunk, int tokens)> SplitIntoChunks(string text, double overlapPercentage, int maxTokenLength)
        {
            var chunks = new List<(string, int)>();
            List<int> tokens = _encoding.Value.Encode(text ?? "");
            int overlap = Math.Min((int)(maxTokenLength * overlapPercentage), maxTokenLength - 1);
            for (int start = 0; start < tokens.Count; start += maxTokenLength - overlap)
            {
                var slice = tokens.GetRange(start, Math.Min(maxTokenLength, tokens.Count - start));
                string chunk = _encoding.Value.Decode(slice);
                if (!string.IsNullOrWhiteSpace(chunk))
                    chunks.Add((chunk, slice.Count));
                if (start + maxTokenLength >= tokens.Count)
                    break;
            }
            return chunks;
        }

        /// <summary>
        /// The chunk's first line, at most 80 characters.
        /// </summary>
        private static string MakeTitle(string chunk)
        {
            string firstLine = chunk.Trim().Split('\n')[0].Trim();
            return firstLine.Length > 80 ? firstLine.Substring(0, 80) : firstLine;
        }
    }
}
