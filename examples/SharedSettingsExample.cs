/*
 * Prints settings that SharedClass exposes as static members, then assigns DefaultConnection from
 * DefaultDatabaseNameDEV and prints it back.
 */
using System;
using SharedSolutionLibrary;

// settings read from this example's appsettings.json.
public static class SharedSettingsExample
{
    public static void Run()
    {
        Console.WriteLine("== SharedClass: settings from appsettings.json");
        Console.WriteLine($"AppName:               {SharedClass.appName}");
        Console.WriteLine($"DataDirectoryAndFileDEV: {SharedClass.DataDirectoryAndFileDEV}");
        Console.WriteLine($"DefaultDatabaseNameDEV: {SharedClass.DefaultDatabaseNameDEV}");
        Console.WriteLine($"LogFile:               {SharedClass.LogFile}");
        Console.WriteLine($"Embeddings:            {SharedClass.EmbeddingsModel} at {SharedClass.EmbeddingsURL}, max {SharedClass.EmbeddingsMaxTokenLength} tokens, overlap {SharedClass.EmbeddingsOverlapPercentage}");
        Console.WriteLine($"Completions:           {SharedClass.CompletionsModel} at {SharedClass.CompletionsURL}, max {SharedClass.CompletionsMaxTokens} tokens, temperature {SharedClass.CompletionsTemperature}");
        Console.WriteLine($"Similarity max results: {SharedClass.SimilarityMaxResults}");
        // The ?? prints the word null when PromptHeader has no value, rather than an empty field.
        Console.WriteLine($"PromptHeader (absent): {SharedClass.PromptHeader ?? "null"}");
        // DefaultConnection is static, so this value stays set for every example that Program runs
        // after this one.
        SharedClass.DefaultConnection = SharedClass.DefaultDatabaseNameDEV;
        Console.WriteLine($"DefaultConnection set: {SharedClass.DefaultConnection}");
    }
}
