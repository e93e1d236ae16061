/*
 * Pins down how the DataTolerante JSON converter reads dates and how Pkce builds its verifier,
 * state and challenge. Every date read goes through one shared options instance that holds the
 * converter. DateTime must come back in UTC and DateOnly as the UTC calendar day. Bad text or a
 * non-string token must give null or default instead of an exception. The Pkce tests compare the
 * challenge against a fixed base64url SHA-256 value and check the shape and randomness of the
 * generated strings.
 */
using System.Text.Json;
using PrileZo.Services;

namespace PrileZo.Tests;

public class DataToleranteTests
{
    /// <summary>
    /// Static and shared, so every read in the class uses the same converter registration.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new() { Converters = { new DataTolerante() } };

    /// <summary>
    /// The null-forgiving operator only silences the compiler: for nullable targets the result can
    /// still be null, and the bad-input test relies on that.
    /// </summary>
    private static T Ler<T>(string json) => JsonSerializer.Deserialize<T>(json, Opcoes)!;

    [Theory]
    [InlineData("\"2024-05-01T12:00:00Z\"", "2024-05-01T12:00:00")]
    [InlineData("\"2024-05-01 12:00:00\"", "2024-05-01T12:00:00")]        // sem fuso: UTC
    [InlineData("\"2024-05-01T12:00:00+03:00\"", "2024-05-01T09:00:00")] // com fuso: vira UTC
    public void DateTime_LeEmUtc(string json, string utc)
    {
        DateTime? lido = Ler<DateTime?>(json);

        Assert.Equal(DateTime.Parse(utc), lido);
        // Kind must be Utc, not Local or Unspecified; with +03:00, 12:00 becomes 09:00 because the
        // offset is subtracted.
        Assert.Equal(DateTimeKind.Utc, lido!.Value.Kind);
    }

    [Theory]
    [InlineData("\"lixo\"")]
    [InlineData("\"\"")]
    [InlineData("42")]
    [InlineData("true")]
    [InlineData("null")]
    public void TextoRuimOuOutroToken_ViraNuloOuDefault(string json)
    {
        Assert.Null(Ler<DateTime?>(json));
        Assert.Null(Ler<DateOnly?>(json));
        Assert.Equal(default, Ler<DateOnly>(json));
        // A JSON null into a non-nullable DateTime is left out of this check; every other bad
        // token must give default(DateTime).
        if (json != "null") Assert.Equal(default, Ler<DateTime>(json));
    }

    [Theory]
    [InlineData("\"2024-05-01\"", 2024, 5, 1)]
    [InlineData("\"2024-05-01 23:30:00\"", 2024, 5, 1)]        // descarta a hora
    [InlineData("\"2024-05-01T23:30:00-03:00\"", 2024, 5, 2)] // fica o dia em UTC
    public void DateOnly_LeODiaEmUtc(string json, int ano, int mes, int dia)
    {
        Assert.Equal(new DateOnly(ano, mes, dia), Ler<DateOnly?>(json));
        Assert.Equal(new DateOnly(ano, mes, dia), Ler<DateOnly>(json));
    }
}

public class PkceTests
{
    [Fact]
    public void Challenge_EhS256DoVerifierEmBase64Url()
    {
        // Conferido fora (python: urlsafe_b64encode(sha256(v)) sem '='); tem '-' e '_'.
        Assert.Equal("7_nmOG-k-r4lSe1TFRN2BZj4QcQbd2iqf-F9yW0sSc0", Pkce.Challenge("verificador-de-teste-10"));
    }

    [Fact]
    public void VerifierEState_SaoAleatoriosEmBase64UrlSemPreenchimento()
    {
        string v = Pkce.Verifier(), s = Pkce.State();

        // The regex allows only the base64url alphabet, so any '+', '/' or '=' padding fails; the
        // lengths must be exactly 64 and 32.
        Assert.Matches("^[A-Za-z0-9_-]{64}$", v);
        Assert.Matches("^[A-Za-z0-9_-]{32}$", s);
        // Two consecutive calls must differ, so a fixed value would fail here.
        Assert.NotEqual(v, Pkce.Verifier());
        Assert.NotEqual(s, Pkce.State());
    }
}
