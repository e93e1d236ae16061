/*
 * Checks how ErrosDoServidor turns an HTTP response into typed exceptions and how its helpers read
 * the error body and the rate-limit wait. LancarSeFalhouAsync gets a status, a body and a fallback
 * phrase. Each status must map to a type: 401 to session, 403 to access, 429 to limit, anything
 * else to the generic server error. The message comes from the body's error or message field, then
 * the fallback, then a fixed text. LerErro, FraseQueInstrui and EsperaDoLimite are called
 * directly, covering blank, malformed and non-JSON bodies.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using PrileZo.Services;

namespace PrileZo.Tests;

public class ErrosDoServidorTests
{
    /// <summary>
    /// The body is always labelled UTF-8 JSON, even when empty or HTML, so the parser decides what
    /// is usable, not the content type.
    /// </summary>
    private static HttpResponseMessage Resposta(int status, string corpo = "")
        => new((HttpStatusCode)status) { Content = new StringContent(corpo, Encoding.UTF8, "application/json") };

    /// <summary>
    /// From the cases: 401 ignores the body and uses SessaoVencidaException.Texto; 403 without a
    /// phrase falls back to semFrase, then TextoSemAcesso; a catch-all phrase such as ' erro
    /// INTERNO. ' on 500 gives TextoCentralComProblema; 409 or 302 with nothing usable end in
    /// TextoGenerico.
    /// </summary>
    [Theory]
    [InlineData(401, """{"error":"outra coisa"}""", "S", typeof(SessaoVencidaException), SessaoVencidaException.Texto)]
    [InlineData(403, """{"error":"Conta bloqueada","code":"bloqueada"}""", "S", typeof(AcessoNegadoException), "Conta bloqueada")]
    [InlineData(403, "", "S", typeof(AcessoNegadoException), "S")]
    [InlineData(403, "", null, typeof(AcessoNegadoException), ErrosDoServidor.TextoSemAcesso)]
    [InlineData(429, """{"error":"Calma","retryAfterSeconds":5}""", "S", typeof(LimiteException), "Calma")]
    [InlineData(429, "", "S", typeof(LimiteException), "Muitas tentativas. Aguarda 60 s.")]
    [InlineData(500, """{"error":" erro INTERNO. "}""", "S", typeof(ErroDoServidorException), ErrosDoServidor.TextoCentralComProblema)]
    [InlineData(503, """{"error":"Manutenção até as 10h"}""", "S", typeof(ErroDoServidorException), "Manutenção até as 10h")]
    [InlineData(404, """{"message":"Frase não encontrada"}""", "S", typeof(ErroDoServidorException), "Frase não encontrada")]
    [InlineData(404, "<html>404</html>", "S", typeof(ErroDoServidorException), "S")]
    [InlineData(409, "", null, typeof(ErroDoServidorException), ErrosDoServidor.TextoGenerico)]
    [InlineData(302, "", null, typeof(ErroDoServidorException), ErrosDoServidor.TextoGenerico)]
    public async Task LancarSeFalhou_MapeiaStatusEFrase(int status, string corpo, string? semFrase, Type tipo, string mensagem)
    {
        // ThrowsAnyAsync accepts subclasses, so every mapped exception must derive from
        // ErroDoServidorException; the exact type is checked next.
        var ex = await Assert.ThrowsAnyAsync<ErroDoServidorException>(
            () => ErrosDoServidor.LancarSeFalhouAsync(Resposta(status, corpo), semFrase));

        Assert.IsType(tipo, ex);
        Assert.Equal(status, ex.Status);
        Assert.Equal(mensagem, ex.Message);
    }

    [Fact]
    public async Task LancarSeFalhou_SucessoNaoLanca_E429LevaCodigoEEspera()
    {
        // A 2xx status must not throw, even when the body carries an error field.
        await ErrosDoServidor.LancarSeFalhouAsync(Resposta(204, """{"error":"ignorado"}"""));

        var ex = await Assert.ThrowsAsync<LimiteException>(() => ErrosDoServidor.LancarSeFalhouAsync(
            Resposta(429, """{"error":"Calma","code":"cadencia","retryAfterSeconds":2.1}""")));
        // A retryAfterSeconds of 2.1 is rounded up to 3 whole seconds.
        Assert.Equal(3, ex.EsperarSegundos);
        Assert.Equal("cadencia", ex.Codigo);
    }

    /// <summary>
    /// Non-object or unparseable bodies give three nulls. Fields are trimmed, and a blank or
    /// non-string error falls through to message. A non-numeric retryAfterSeconds is dropped, while
    /// negative and zero numbers are returned as they are.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, null)]
    [InlineData("   ", null, null, null)]
    [InlineData("<html>erro</html>", null, null, null)]
    [InlineData("{quebrado", null, null, null)]
    [InlineData("""  {"error":"  Frase  ","code":" c1 ","retryAfterSeconds":-2}""", "Frase", "c1", -2d)]
    [InlineData("""{"error":"  ","message":"Da mensagem","code":"  "}""", "Da mensagem", null, null)]
    [InlineData("""{"error":7,"message":"Da mensagem","retryAfterSeconds":"5"}""", "Da mensagem", null, null)]
    [InlineData("""{"error":"Do erro","message":"Da mensagem","retryAfterSeconds":0}""", "Do erro", null, 0d)]
    public void LerErro_LeCamposOuDevolveNulos(string? corpo, string? frase, string? codigo, double? segundos)
    {
        Assert.Equal((frase, codigo, segundos), ErrosDoServidor.LerErro(corpo));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("  ", null)]
    [InlineData("  erro INTERNO.  ", null)]
    [InlineData(" Tenta às 10h ", " Tenta às 10h ")]
    public void FraseQueInstrui_DescartaVaziaECatchAll(string? frase, string? esperado)
    {
        Assert.Equal(esperado, ErrosDoServidor.FraseQueInstrui(frase));
    }

    /// <summary>
    /// The precedence is a positive body value, then a positive Retry-After delta, then a future
    /// Retry-After date, then 60, each rounded up; for example, body 0 with delta 1.5 gives 2.
    /// </summary>
    [Theory]
    [InlineData(2.1, 10d, null, 3)]         // o corpo vence o cabeçalho, e arredonda pra cima
    [InlineData(0d, 1.5, null, 2)]          // corpo zero cai no delta do cabeçalho
    [InlineData(double.NaN, null, 30d, 30)] // corpo NaN cai na data do cabeçalho
    [InlineData(-4d, 0d, null, 60)]         // delta zero não conta
    [InlineData(null, null, -30d, 60)]      // data passada não conta
    [InlineData(null, null, null, 60)]
    public void EsperaDoLimite_CorpoDepoisCabecalhoDepois60(double? corpo, double? delta, double? dataEmSegundos, int esperado)
    {
        using var resposta = Resposta(429);
        if (delta is { } d)
            resposta.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(d));
        if (dataEmSegundos is { } s)
            resposta.Headers.RetryAfter = new RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddSeconds(s));

        int espera = ErrosDoServidor.EsperaDoLimite(resposta, corpo);

        // Uma data futura pode perder um segundo entre montar o cabeçalho e ler.
        Assert.InRange(espera, dataEmSegundos > 0 ? esperado - 1 : esperado, esperado);
    }
}
