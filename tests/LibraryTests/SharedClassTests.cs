using SharedSolutionLibrary;
using Xunit;

public class SharedClassTests
{
    [Fact]
    public void ReadsEachKindOfSettingFromAppsettings()
    {
        // a plain key, a nested section, a property whose key has another name, the first WriteTo sink's path
        Assert.Equal("SemanticSearch", SharedClass.appName);
        Assert.Equal("http://127.0.0.1:5055/v1/embeddings", SharedClass.EmbeddingsURL);
        Assert.Equal("postgres", SharedClass.postgreSuperuser);
        Assert.Equal("logs/SemanticSearch.log", SharedClass.LogFile);
    }

    [Fact]
    public void MissingKeyGivesNull()
    {
        // the tests' appsettings.json leaves AppSettings:postgresHostServer out
        Assert.Null(SharedClass.postgresHostServer);
    }
}
