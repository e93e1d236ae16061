/*
 * Plays a WAV built from synthetic noise and tone segments through a file capture into
 * SessaoDeEscuta, which hands each closed block to EnvioDeAudio for upload to the shared test
 * central and reports progress as EventoDeEscuta. The test collects those events in a queue and
 * polls it with EsperarAsync, then checks which blocks were uploaded, the outcome and what the
 * central counted for the day. A second test starts a new session while the previous shutdown is
 * still waiting for its block to close. A third test grants and withdraws voice consent through
 * the API.
 */
using System.Collections.Concurrent;
using PrileZo.Escuta;
using PrileZo.Services;
using PrileZo.Stubs;

namespace PrileZo.Tests;

/// <summary>Listening end to end (WAV stand-in capture → SessaoDeEscuta → EnvioDeAudio → central) and voice consent.</summary>
[Collection(ColecaoDaCentral.Nome)]
public class EscutaJornadasTests(CentralEmTeste central)
{
    /// <summary>
    /// Must equal the term version the central reports for today, which the theory asserts before
    /// it decides whether to accept the term.
    /// </summary>
    private const string VersaoDoTermoDesteExe = "escuta-v2";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Escuta_FalaLongaSobeEAproveita_CurtaNaoSobe_SemTermoAPausa(bool termoAceito)
    {
        var conta = await central.ContaLiberadaAsync("escuta");
        var hoje = await conta.Api.EscutaDeHojeAsync();
        Assert.Equal(VersaoDoTermoDesteExe, hoje.Escuta!.Termo!.Versao);
        Assert.True(hoje.Escuta.AoVivo);
        if (termoAceito)
            await conta.Api.AceitarTermoDaEscutaAsync(VersaoDoTermoDesteExe);

        var wav = Path.Combine(Path.GetTempPath(), $"jornadas-{Guid.NewGuid():N}.wav");
        // Expected samples at 16 kHz: 2.5 s noise, 0.5 s tone (8000 samples, the short speech),
        // 2.5 s noise, 2.5 s tone (40000 samples, the long speech), then 2.5 s of trailing noise
        // that lets the long speech end before the file runs out.
        File.WriteAllBytes(wav, Wav(Ruido(2.5), Tom(0.5), Ruido(2.5), Tom(2.5), Ruido(2.5)));
        var eventos = new ConcurrentQueue<EventoDeEscuta>();
        using var envio = new EnvioDeAudio { BaseUrl = central.Url, SessionToken = conta.Api.SessionToken };
        // The session raises events while the test is reading them, so they go into a
        // ConcurrentQueue.
        var sessao = new SessaoDeEscuta(CapturaDeArquivo.Fabricar(wav, TimeSpan.Zero),
            amostras => envio.EnviarBlocoAsync(amostras), eventos.Enqueue);
        try
        {
            Assert.True(await sessao.LigarAsync());
            // Waits up to 30 s for the first Desfecho event.
            var desfecho = (await EsperarAsync(eventos, e => e.Tipo == TipoDeEvento.Desfecho)).Resultado!;

            // A fala de meio segundo fecha como curta e não sobe; só a longa chega à central.
            Assert.Contains(eventos, e => e is { Tipo: TipoDeEvento.Bloco, Subiu: false, Motivo: MotivoVad.DescartadoCurto });
            // Only the long speech is uploaded, so exactly one outcome event is expected.
            Assert.Single(eventos, e => e.Tipo == TipoDeEvento.Desfecho);
            if (termoAceito)
            {
                Assert.Equal(DesfechoDoBloco.Aproveitada, desfecho.Tipo);
                var horas = (await conta.Api.EscutaDeHojeAsync()).Escuta!;
                // The day's counters show one uploaded block and one valid speech, which is the
                // single long speech.
                Assert.Equal((1, 1), (horas.Horas!.Blocos, horas.FalasValidas));
            }
            else
            {
                // When the term was not accepted, the central answers 409 and the outcome is
                // PortaFechada. After that the session has to go into Pausada by itself.
                Assert.Equal((DesfechoDoBloco.PortaFechada, 409), (desfecho.Tipo, desfecho.Status));
                await EsperarAsync(eventos, e => e is { Tipo: TipoDeEvento.Estado, Fase: FaseDaEscuta.Pausada });
                Assert.Equal(FaseDaEscuta.Pausada, sessao.Fase);
            }
        }
        finally
        {
            // Runs even when an assertion fails, so the session stops and the temp file is
            // removed.
            await sessao.DesligarAsync();
            File.Delete(wav);
        }
    }

    [Fact]
    public async Task ReligarEnquantoODesligarFechaOBloco_NovaSessaoNaoFicaParada()
    {
        // Nothing completes this task until the test calls SetResult, which keeps the first
        // shutdown stuck inside FecharBlocoAsync.
        var fechar = new TaskCompletionSource<short[]>();
        // The upload delegate throws, so any attempt to upload would show up as a failure.
        var sessao = new SessaoDeEscuta((_, _) => Task.FromResult<ICapturaDeAudio>(new CapturaQueFechaDevagar(fechar.Task)),
            _ => throw new InvalidOperationException("nada sobe"), _ => { });
        Assert.True(await sessao.LigarAsync());

        // Deliberately not awaited, so the shutdown is still pending when LigarAsync runs again.
        var desligando = sessao.DesligarAsync();
        Assert.True(await sessao.LigarAsync());
        // Lets the old shutdown finish only after the new session has started. The check below
        // proves that the late shutdown does not move the new session out of Calibrando.
        fechar.SetResult([]);
        await desligando;

        Assert.Equal(FaseDaEscuta.Calibrando, sessao.Fase);
    }

    /// <summary>
    /// FecharBlocoAsync returns the same task whatever the value of subir, so the caller controls
    /// when closing finishes.
    /// </summary>
    private sealed class CapturaQueFechaDevagar(Task<short[]> fechar) : ICapturaDeAudio
    {
        public void IniciarBloco() { }
        public Task<short[]> FecharBlocoAsync(bool subir) => fechar;
        public void Parar() { }
    }

    [Fact]
    public async Task ConsentimentoDaVoz_AutorizaERetira()
    {
        var api = (await central.ContaLiberadaAsync("voz")).Api;
        var versao = (await api.ConsentimentoDaVozAsync()).Versao;

        await api.AutorizarVozAsync(versao);
        var autorizada = await api.ConsentimentoDaVozAsync();
        await api.RetirarVozAsync();

        Assert.True(autorizada.Aceito && autorizada.Ligado);
        Assert.False((await api.ConsentimentoDaVozAsync()).Ligado);
        // Authorizing with a version other than the current one is rejected with 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<ErroDoServidorException>(() => api.AutorizarVozAsync(versao + "-velha"))).Status);
    }

    private static async Task<EventoDeEscuta> EsperarAsync(ConcurrentQueue<EventoDeEscuta> eventos, Func<EventoDeEscuta, bool> qual)
    {
        // Polls every 20 ms until a 30 s deadline. FirstOrDefault scans the whole queue, so an
        // event that arrived earlier also counts.
        for (var limite = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < limite; await Task.Delay(20))
            if (eventos.FirstOrDefault(qual) is { } evento) return evento;
        // The message lists every event type seen, to show how far the session got.
        throw new TimeoutException("A escuta não chegou ao evento esperado: " + string.Join(", ", eventos.Select(e => e.Tipo)));
    }

    // Ruído baixo de fundo (RMS ≈ 58) e fala como um tom forte de 440 Hz, a 16 kHz.
    private static short[] Ruido(double segundos)
    {
        // The fixed seed 7 makes every noise segment identical on every run. Next(-100, 101) gives
        // values from -100 to 100.
        var sorteio = new Random(7);
        return Enumerable.Range(0, (int)(segundos * 16000)).Select(_ => (short)sorteio.Next(-100, 101)).ToArray();
    }

    /// <summary>
    /// Peak amplitude 8000 against noise of at most 100 makes the tone clearly loud.
    /// </summary>
    private static short[] Tom(double segundos) =>
        Enumerable.Range(0, (int)(segundos * 16000)).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000))).ToArray();

    // O WAV sai do próprio app (EnvioDeAudio.EmWav), sem teto que corte.
    private static byte[] Wav(params short[][] trechos)
    {
        using var envio = new EnvioDeAudio();
        // The segments are joined in the order given before conversion.
        return envio.EmWav(trechos.SelectMany(t => t).ToArray(), int.MaxValue).Wav;
    }
}
