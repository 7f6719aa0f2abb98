/*
 * Answers a question over the indexed documents: the question's embedding is compared in DuckDB
 * with every knowledge record's (cosine similarity), the most similar records (at least
 * MinSimilarityThreshold, at most SimilarityMaxResults) make the context, up to MaxSectionLen
 * characters, and the completions endpoint answers from the prompt header, that context and the
 * question. Progress goes to the form named by InitializeForm through the shared status updater;
 * a status starting "WARNING" tells that no record was similar enough.
 */
using System.Data;
using System.Globalization;
using DAL_DuckDB;
using Newtonsoft.Json.Linq;

namespace ChatGPTInterface
{
    public class ChatGPT : IChatGPT
    {
        /// <summary>
        /// One shared instance; every form subscribes to StatusUpdated and keeps the messages
        /// tagged with itself.
        /// </summary>
        public class ChatGPTStatusUpdater
        {
            public static ChatGPTStatusUpdater Instance { get; } = new ChatGPTStatusUpdater();

            public event Action<string, Control> StatusUpdated;

            public void UpdateStatus(string message, Control form)
            {
                StatusUpdated?.Invoke(message, form);
            }
        }

        private readonly string _MY_OPEN_AI_API_KEY;
        private readonly string _embeddingsURL;
        private readonly string _embeddingsModel;
        private readonly string _defaultConnection;
        private readonly string _completionsURL;
        private readonly string _completionsModel;
        private readonly string _completionsMaxTokens;
        private readonly string _completionsTemperature;
        private readonly string _completionsMaxSectionLen;
        private readonly string _completionsMinSimilarityThreshold;
        private readonly string _similarityMaxResults;
        private Control _form;

        /// <summary>
        /// Finds the records most similar to a question vector, with their file's path and name.
        /// </summary>
        private const string SimilarRecordsSql = @"
        SELECT * FROM (
            SELECT kr.KnowledgeRecordId, kr.Title, kr.Content, fi.FilePath, fi.FileName,
                   list_cosine_similarity(kr.EmbeddingVector, CAST($1 AS FLOAT[])) AS Similarity
            FROM KnowledgeRecords AS kr
            INNER JOIN FileInformation AS fi ON fi.FileId = kr.FileId
        ) AS s
        WHERE s.Similarity >= $2
        ORDER BY s.Similarity DESC
        LIMIT $3;
        ";

        public ChatGPT(string MY_OPEN_AI_API_KEY, string embeddingsURL, string embeddingsModel, string defaultConnection,
            string completionsURL, string completionsModel, string completionsMaxTokens, string completionsTemperature,
            string completionsMaxSectionLen, string completionsMinSimilarityThreshold, string similarityMaxResults)
        {
            _MY_OPEN_AI_API_KEY = MY_OPEN_AI_API_KEY;
            _embeddingsURL = embeddingsURL;
            _embeddingsModel = embeddingsModel;
            _defaultConnection = defaultConnection;
            _completionsURL = completionsURL;
            _completionsModel = completionsModel;
            _completionsMaxTokens = completionsMaxTokens;
            _completionsTemperature = completionsTemperature;
            _completionsMaxSectionLen = completionsMaxSectionLen;
            _completionsMinSimilarityThreshold = completionsMinSimilarityThreshold;
            _similarityMaxResults = similarityMaxResults;
        }

        public void InitializeForm(Control form)
        {
            _form = form;
        }

        private void UpdateStatus(string message)
        {
            ChatGPTStatusUpdater.Instance.UpdateStatus(message, _form);
        }

        public async Task<(string text, List<KnowledgeRecordBasicContent> files)> GetChatGPTAnswerForQuestionAsync(string promptHeader, string question, bool lowDetail)
        {
            UpdateStatus("Reading the question...");
            float[] questionEmbedding = await OpenAIRequests.GetEmbeddingAsync(_embeddingsURL, _embeddingsModel, _MY_OPEN_AI_API_KEY, question);

            UpdateStatus("Searching the indexed documents...");
            var dataManager = new DuckDBDataManager<object>(_defaultConnection);
            var similar = await dataManager.GetDataTable_FN_KeyValuePairAsync(SimilarRecordsSql,
                new KeyValuePair<string, object>("QuestionEmbedding", questionEmbedding),
                new KeyValuePair<string, object>("MinSimilarityThreshold", double.Parse(_completionsMinSimilarityThreshold, CultureInfo.InvariantCulture)),
                new KeyValuePair<string, object>("SimilarityMaxResults", int.Parse(_similarityMaxResults)));
            if (similar.Exception != null)
                throw similar.Exception;

            // The context takes the records in order of similarity while they fit in MaxSectionLen
            // characters; a first record longer than that is cut to fit.
            int maxSectionLen = int.Parse(_completionsMaxSectionLen);
            var files = new List<KnowledgeRecordBasicContent>();
            var context = new System.Text.StringBuilder();
            foreach (DataRow row in similar.Result.Rows)
            {
                string content = row["Content"].ToString();
                if (context.Length + content.Length > maxSectionLen)
                {
                    if (files.Count > 0)
                        break;
                    content = content.Substring(0, maxSectionLen);
                }
                context.Append(content).Append("\n\n");
                files.Add(new KnowledgeRecordBasicContent
                {
                    Title = row["Title"].ToString(),
                    Content = content,
                    FilePath = row["FilePath"].ToString(),
                    FileName = row["FileName"].ToString()
                });
            }

            if (files.Count == 0)
                UpdateStatus("WARNING: No indexed record is similar enough to the question; the answer is not based on your documents.");
            else
                UpdateStatus("Asking ChatGPT...");

            // A brief reply asks for a quarter of the tokens of a detailed one.
            int maxTokens = int.Parse(_completionsMaxTokens);
            if (lowDetail)
                maxTokens = Math.Max(1, maxTokens / 4);
            var request = new JObject
            {
                ["model"] = _completionsModel,
                ["max_tokens"] = maxTokens,
                ["temperature"] = double.Parse(_completionsTemperature, CultureInfo.InvariantCulture),
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = promptHeader + (lowDetail ? "\nAnswer briefly." : "\nAnswer in detail.") },
                    new JObject { ["role"] = "user", ["content"] = "Context:\n" + context + "\nQuestion: " + question }
                }
            };
            var answer = await OpenAIRequests.PostAsync(_completionsURL, _MY_OPEN_AI_API_KEY, request);
            string text = (string)answer["choices"][0]["message"]["content"];

            return (text, files);
        }

        public string Get_MY_OPEN_AI_API_KEY() => _MY_OPEN_AI_API_KEY;
        public string Get_embeddingsURL() => _embeddingsURL;
        public string Get_embeddingsModel() => _embeddingsModel;
        public string Get_defaultConnection() => _defaultConnection;
        public string Get_completionsURL() => _completionsURL;
        public string Get_completionsModel() => _completionsModel;
        public string Get_completionsMaxTokens() => _completionsMaxTokens;
        public string Get_completionsTemperature() => _completionsTemperature;
        public string Get_completionsMaxSectionLen() => _completionsMaxSectionLen;
        public string Get_completionsMinSimilarityThreshold() => _completionsMinSimilarityThreshold;
        public string Get_similarityMaxResults() => _similarityMaxResults;
    }
}
