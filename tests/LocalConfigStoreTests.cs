/*
 * Checks that LocalConfigStore reads appconfig.json from the folder named in
 * IXVIREN_CONFIG_FOLDER, falls back to the default server when the file is missing or its content
 * is not a JSON object, and matches keys regardless of letter case. Each test points the variable
 * at a new temp folder in the constructor and restores it in Dispose.
 */
using PrileZo.Data;

namespace PrileZo.Tests;

/// <summary>
/// IXVIREN_CONFIG_FOLDER is process-wide, so these tests run alone, outside the parallel ones.
/// </summary>
[CollectionDefinition(nameof(LocalConfigStoreTests), DisableParallelization = true)]
public class ColecaoDaConfiguracao;

[Collection(nameof(LocalConfigStoreTests))]
public sealed class LocalConfigStoreTests : IDisposable
{
    /// <summary>
    /// A fresh folder name per test instance, so no test reads another test's file.
    /// </summary>
    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "regras-config-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Taken before the constructor overwrites the variable, so Dispose can put it back.
    /// </summary>
    private readonly string? _antes = Environment.GetEnvironmentVariable("IXVIREN_CONFIG_FOLDER");

    public LocalConfigStoreTests() => Environment.SetEnvironmentVariable("IXVIREN_CONFIG_FOLDER", _pasta);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("IXVIREN_CONFIG_FOLDER", _antes);
        if (Directory.Exists(_pasta)) Directory.Delete(_pasta, recursive: true);
    }

    /// <summary>
    /// The cases cover no file, broken JSON, a JSON null and an array instead of an object, and all
    /// must give the default.
    /// </summary>
    [Theory]
    [InlineData(null)]          // sem arquivo
    [InlineData("{quebrado")]
    [InlineData("null")]
    [InlineData("[1, 2]")]
    public void Load_SemArquivoOuJsonRuim_DaOPadrao(string? conteudo)
    {
        var store = new LocalConfigStore();
        // WriteAllText needs the folder to exist, so the store is built first.
        if (conteudo is not null) File.WriteAllText(Path.Combine(_pasta, "appconfig.json"), conteudo);

        Assert.Equal(_pasta, store.Folder);
        Assert.Equal(Ambiente.ServidorPadrao, store.Load().ServerUrl);
    }

    [Fact]
    public void Load_LeAsChavesSemDiferenciarMaiusculas()
    {
        var store = new LocalConfigStore();
        File.WriteAllText(Path.Combine(_pasta, "appconfig.json"), """{"SERVERURL":"http://localhost:5055"}""");

        Assert.Equal("http://localhost:5055", store.Load().ServerUrl);
    }
}
