/*
 * Answers questions over the indexed records, and hands back the settings it was built with.
 */
namespace ChatGPTInterface
{
    /// <summary>
    /// The service that answers questions over the indexed records and exposes the settings it was
    /// built with.
    /// </summary>
    public interface IChatGPT
    {
        void InitializeForm(Control form);
        /// <summary>
        /// The result pairs the answer text with the KnowledgeRecordBasicContent records behind it.
        /// The prompt header and the question are passed separately.
        /// </summary>
        Task<(string text, List<KnowledgeRecordBasicContent> files)> GetChatGPTAnswerForQuestionAsync(string promptHeader, string question, bool lowDetail);

        /// <summary>
        /// Every getter below returns its setting as a string, including numeric ones such as max
        /// tokens, temperature and the similarity threshold.
        /// </summary>
        string Get_MY_OPEN_AI_API_KEY();
        string Get_embeddingsURL();
        string Get_embeddingsModel();
        string Get_defaultConnection();
        string Get_completionsURL();
        string Get_completionsModel();
        string Get_completionsMaxTokens();
        string Get_completionsTemperature();
        string Get_completionsMaxSectionLen();
        string Get_completionsMinSimilarityThreshold();
        string Get_similarityMaxResults();
    }
}
