using SharedSolutionLibrary;
using Xunit;

public class SharedClassTests
{
    [Fact]
    public void ReadsEachKindOfSettingFromAppsettings()
    {
        // plain keys, nested sections, numbers (as raw text), the first WriteTo sink's path
        Assert.Equal("SemanticSearch", SharedClass.appName);
        Assert.Equal("data/dev/SemanticSearch.duckdb", SharedClass.DataDirectoryAndFileDEV);
        Assert.Equal("data/prod/SemanticSearch.duckdb", SharedClass.DataDirectoryAndFilePROD);
        Assert.Equal("sk-local-test-key", SharedClass.MY_OPEN_AI_API_KEY);
        Assert.Equal("postgres", SharedClass.postgreSuperuser);
        Assert.Equal("Data Source=data/dev/SemanticSearch.duckdb", SharedClass.DefaultDatabaseNameDEV);
        Assert.Equal("Data Source=data/prod/SemanticSearch.duckdb", SharedClass.DefaultDatabaseNamePROD);
        Assert.Equal("logs/SemanticSearch.log", SharedClass.LogFile);
        Assert.Equal("http://127.0.0.1:5055/v1/embeddings", SharedClass.EmbeddingsURL);
        Assert.Equal("text-embedding-ada-002", SharedClass.EmbeddingsModel);
        Assert.Equal("0.1", SharedClass.EmbeddingsOverlapPercentage);
        Assert.Equal("500", SharedClass.EmbeddingsMaxTokenLength);
        Assert.Equal("http://127.0.0.1:5055/v1/chat/completions", SharedClass.CompletionsURL);
        Assert.Equal("gpt-3.5-turbo", SharedClass.CompletionsModel);
        Assert.Equal("800", SharedClass.CompletionsMaxTokens);
        Assert.Equal("0.2", SharedClass.CompletionsTemperature);
        Assert.Equal("2000", SharedClass.CompletionsMaxSectionLen);
        Assert.Equal("Answer the question from the context below.", SharedClass.PromptHeader);
        Assert.Equal("0.75", SharedClass.CompletionsMinSimilarityThreshold);
        Assert.Equal("5", SharedClass.SimilarityMaxResults);
    }

    [Fact]
    public void MissingKeyGivesNull()
    {
        // the tests' appsettings.json leaves AppSettings:postgresHostServer out
        Assert.Null(SharedClass.postgresHostServer);
    }

    [Fact]
    public void SettableValuesHoldWhatCallersAssign()
    {
        string oldFile = SharedClass.DataDirectoryAndFile, oldConnection = SharedClass.DefaultConnection;
        try
        {
            SharedClass.DataDirectoryAndFile = SharedClass.DataDirectoryAndFileDEV;
            SharedClass.DefaultConnection = SharedClass.DefaultDatabaseNameDEV;
            Assert.Equal("data/dev/SemanticSearch.duckdb", SharedClass.DataDirectoryAndFile);
            Assert.Equal("Data Source=data/dev/SemanticSearch.duckdb", SharedClass.DefaultConnection);
        }
        finally
        {
            SharedClass.DataDirectoryAndFile = oldFile;
            SharedClass.DefaultConnection = oldConnection;
        }
    }
}
