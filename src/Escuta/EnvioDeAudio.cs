/*
 * Uploads one block of 16 kHz mono 16-bit audio samples to a server endpoint and turns the HTTP
 * reply into a ResultadoDoEnvio. EnviarBlocoAsync packs the samples into a WAV byte array through
 * EmWav and MontarWav, cutting the tail when it would exceed TetoDeBytes. It then posts the array
 * through EnviarAsync under the Prazo time limit and hands the response to LerRespostaAsync.
 * Timeouts, network failures and an expired session surface as exceptions, and every other status
 * becomes a ResultadoDoEnvio whose Tipo and Mensagem describe the outcome.
 */
using System.Buffers.Binary;
using System.Net.Http;
using System.Text;
using PrileZo.Services;

namespace PrileZo.Escuta;

public sealed class EnvioDeAudio : IDisposable
{
    /// <summary>
    /// Size of the fixed RIFF/WAVE header that MontarWav writes before the samples;
    /// MaximoDeAmostras subtracts it from the byte cap.
    /// </summary>
    public const int BytesDoCabecalhoWav = 44;
    /// <summary>
    /// Default byte cap for one uploaded WAV (2 MiB); after the header it leaves room for 1,048,554
    /// samples, about 65.5 s at 16,000 samples per second.
    /// </summary>
    public const int TetoDeBytesPadrao = 2_097_152;

    /// <summary>
    /// Default per-request time limit, which EnviarAsync applies through a cancellation token
    /// because the HttpClient's own timeout is disabled.
    /// </summary>
    public static readonly TimeSpan PrazoDoBloco = TimeSpan.FromSeconds(90);

    private readonly HttpClient _http;
    private readonly Action<string>? _registrar;

    /// <summary>
    /// Trailing slashes are trimmed before the endpoint path is appended, so a value ending in '/'
    /// does not double the separator.
    /// </summary>
    public string BaseUrl { get; set; } = "https://central.example";
    /// <summary>
    /// Sent as a session header only when not blank.
    /// </summary>
    public string SessionToken { get; set; } = "";
    /// <summary>
    /// Read on each EnviarBlocoAsync; a value below the header size yields a WAV with no samples.
    /// </summary>
    public int TetoDeBytes { get; set; } = TetoDeBytesPadrao;
    public TimeSpan Prazo { get; set; } = PrazoDoBloco;

    public EnvioDeAudio(HttpMessageHandler? transporte = null, Action<string>? registrar = null)
    {
        // The timeout is infinite in both branches because Prazo is enforced per request in
        // EnviarAsync; a supplied handler is not disposed with the client, so its owner keeps
        // control of it.
        _http = transporte is null
            ? new HttpClient { Timeout = Timeout.InfiniteTimeSpan }
            : new HttpClient(transporte, disposeHandler: false)
                { Timeout = Timeout.InfiniteTimeSpan };

        _registrar = registrar;

        // Adds a version header of the form major.minor.build only when the assembly has a
        // version; otherwise requests go out without it.
        var versao = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        if (!string.IsNullOrWhiteSpace(versao))
        {
            _http.DefaultRequestHeaders.Add("X-Ixviren-Versao", versao);
        }
    }

    /// <summary>
    /// Returns a result for every HTTP status except 401; timeouts, network errors and an expired
    /// session come out as exceptions, and a caller cancellation comes out as
    /// OperationCanceledException.
    /// </summary>
    public async Task<ResultadoDoEnvio> EnviarBlocoAsync(short[] amostras, CancellationToken cancelar = default)
    {
        var (corpo, cortado) = EmWav(amostras, TetoDeBytes);

        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl.TrimEnd('/') + "/api/escuta");

        if (!string.IsNullOrWhiteSpace(SessionToken))
        {
            request.Headers.Add("X-Viking-Session", SessionToken);
        }

        // The WAV bytes are sent as a raw body with a generic binary content type.
        request.Content = new ByteArrayContent(corpo);
        request.Content.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

        // The response stays alive until LerRespostaAsync has read its body, then is disposed.
        using var resposta = await EnviarAsync(request, cancelar);

        return await LerRespostaAsync(resposta, corpo.Length, cortado);
    }

    private async Task<HttpResponseMessage> EnviarAsync(HttpRequestMessage request, CancellationToken cancelar)
    {
        // Linking to the caller's token lets either the caller or the Prazo timer end the request;
        // the catch filters below tell the two apart by which token fired.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(cancelar);
        limite.CancelAfter(Prazo);

        try
        {
            return await _http.SendAsync(request, limite.Token);
        }
        catch (OperationCanceledException demora) when (limite.IsCancellationRequested && !cancelar.IsCancellationRequested)
        {
            // Reached only when the timer fired and the caller did not cancel; a caller
            // cancellation passes through unchanged.
            throw new CentralDemorouException(demora);
        }
        catch (HttpRequestException erro) when (erro is not SemRedeException)
        {
            // An HttpRequestException becomes SemRedeException, while one that already is a
            // SemRedeException is rethrown as is rather than wrapped twice.
            throw new SemRedeException(erro);
        }
    }

    /// <summary>
    /// A 401 throws before the body is read. Otherwise the body is read once, and failed statuses
    /// are mapped in order, with 502 checked before the generic 500-and-up case; any other status,
    /// such as 404, falls to the last generic error.
    /// </summary>
    private static async Task<ResultadoDoEnvio> LerRespostaAsync(HttpResponseMessage resposta, int bytes, bool cortado)
    {
        var status = (int)resposta.StatusCode;

        if (status == 401)
        {
            throw new SessaoVencidaException();
        }

        var corpo = await LerCorpoAsync(resposta);
        // The server's message, code and wait seconds are parsed for every status, though the
        // success branch does not use them.
        var (mensagemDoServidor, codigo, segundosDoCorpo) = ErrosDoServidor.LerErro(corpo);

        if (resposta.IsSuccessStatusCode)
        {
            // A 2xx counts as used only when the JSON field is literally true; an empty, non-JSON
            // or malformed body reads as discarded with no reason.
            var (aproveitada, descarte) = LerDesfecho(corpo);
            var motivoDaTela = MotivoParaTela(descarte);

            return new ResultadoDoEnvio
            {
                Tipo = aproveitada ? DesfechoDoBloco.Aproveitada : DesfechoDoBloco.Descartada,
                Status = status,
                Motivo = motivoDaTela,
                Bytes = bytes,
                Cortado = cortado,
                Mensagem = aproveitada
                    ? "fala aproveitada"
                    : "fala descartada" + (motivoDaTela.Length > 0 ? ": " + motivoDaTela : ""),
            };
        }

        // Fields shared by every failure result; a missing code becomes an empty string.
        var comum = new ResultadoDoEnvio { Status = status, Bytes = bytes, Cortado = cortado, Codigo = (codigo ?? "").Trim() };

        if (status == 429)
        {
            // The wait comes from ErrosDoServidor.EsperaDoLimite using the response and the body's
            // seconds; SessaoDeEscuta replaces a zero with its own default.
            return Copiar(comum, DesfechoDoBloco.Cota, mensagemDoServidor ?? "A central pediu para esperar antes do próximo bloco.", ErrosDoServidor.EsperaDoLimite(resposta, segundosDoCorpo));
        }
        if (status == 403)
        {
            return Copiar(comum, DesfechoDoBloco.SemAcesso, mensagemDoServidor ?? "Sem acesso. Fala com o ADM.");
        }
        if (status == 409)
        {
            return Copiar(comum, DesfechoDoBloco.PortaFechada, mensagemDoServidor ?? "A escuta não está liberada para a sua conta agora, ou o canal não está ao vivo.");
        }
        if (status == 413)
        {
            return Copiar(comum, DesfechoDoBloco.GrandeDemais, mensagemDoServidor ?? "O bloco de áudio ficou grande demais para a central.");
        }
        if (status == 400)
        {
            return Copiar(comum, DesfechoDoBloco.BlocoRecusado, mensagemDoServidor ?? "A central não aceitou este bloco de áudio.");
        }
        if (status == 502)
        {
            // 502 gets its own outcome, separate from other server errors; the server message goes
            // through ErrosDoServidor.FraseQueInstrui and the fixed text is used when that yields
            // null.
            return Copiar(comum, DesfechoDoBloco.FalhaDaTranscricao, ErrosDoServidor.FraseQueInstrui(mensagemDoServidor) ?? "A central não conseguiu transcrever este bloco. O próximo tenta de novo.");
        }
        if (status >= 500)
        {
            return Copiar(comum, DesfechoDoBloco.Erro, ErrosDoServidor.FraseQueInstrui(mensagemDoServidor) ?? "A central está com problema. Já já volta.");
        }

        return Copiar(comum, DesfechoDoBloco.Erro, mensagemDoServidor ?? "Não consegui completar agora. Tenta de novo em instantes.");
    }

    /// <summary>
    /// Builds a failure result from the shared fields; Motivo is not carried over, and
    /// EsperarSegundos stays zero unless a wait is passed, as only the 429 branch does.
    /// </summary>
    private static ResultadoDoEnvio Copiar(ResultadoDoEnvio comum, DesfechoDoBloco tipo, string mensagem, int esperar = 0)
    {
        return new ResultadoDoEnvio
        {
            Tipo = tipo,
            Status = comum.Status,
            Bytes = comum.Bytes,
            Cortado = comum.Cortado,
            Codigo = comum.Codigo,
            Mensagem = mensagem,
            EsperarSegundos = esperar,
        };
    }

    /// <summary>
    /// Maps server discard reasons, matched case-insensitively, to user-facing phrases; keys not
    /// listed here produce no phrase.
    /// </summary>
    private static readonly Dictionary<string, string> FrasesDoDescarte = new(StringComparer.OrdinalIgnoreCase)
    {
        ["vazia"] = "não veio fala nenhuma",
        ["curta demais para virar assunto"] = "curta demais para virar assunto",
        ["fragmento de ruido, nao fala inteira"] = "era ruído, não fala inteira",
        ["fala dirigida a outra pessoa"] = "você estava falando com outra pessoa",
        ["cita nome que so a plateia conhece"] = "citava nome que só a sua plateia conhece",
    };

    /// <summary>
    /// Null, blank or unknown reasons return an empty string, so the message then reads just "fala
    /// descartada" with no colon.
    /// </summary>
    private static string MotivoParaTela(string? cru)
    {
        var codigo = (cru ?? "").Trim();
        if (codigo.Length == 0)
        {
            return "";
        }

        return FrasesDoDescarte.TryGetValue(codigo, out var frase) ? frase : "";
    }

    /// <summary>
    /// Only a JSON object body is inspected; anything else, including a JSON array or invalid JSON,
    /// yields (false, "").
    /// </summary>
    private static (bool aproveitada, string motivo) LerDesfecho(string corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo))
        {
            return (false, "");
        }

        var semEspacos = corpo.Trim();
        if (!semEspacos.StartsWith('{'))
        {
            return (false, "");
        }

        try
        {
            using var documento = System.Text.Json.JsonDocument.Parse(semEspacos);
            var raiz = documento.RootElement;

            if (raiz.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return (false, "");
            }

            var aproveitada = raiz.TryGetProperty("aproveitada", out var a)
                && a.ValueKind == System.Text.Json.JsonValueKind.True;

            string motivo = "";
            if (raiz.TryGetProperty("motivo", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                motivo = (m.GetString() ?? "").Trim();
            }

            return (aproveitada, motivo);
        }
        catch (System.Text.Json.JsonException)
        {
            return (false, "");
        }
    }

    /// <summary>
    /// Any failure while reading the body yields an empty string, which the parsers treat as a body
    /// with no information.
    /// </summary>
    private static async Task<string> LerCorpoAsync(HttpResponseMessage resposta)
    {
        try
        {
            return await resposta.Content.ReadAsStringAsync();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Integer division rounds odd byte counts down: a cap of 2,097,153 still gives 1,048,554
    /// samples, and caps below 44 give 0.
    /// </summary>
    public static int MaximoDeAmostras(int tetoDeBytes)
    {
        return Math.Max(0, (tetoDeBytes - BytesDoCabecalhoWav) / 2);
    }

    /// <summary>
    /// Keeps at most MaximoDeAmostras samples from the start of the block and drops the rest.
    /// Example: 1,100,000 samples under the default cap keep 1,048,554 and drop 51,446 (3.2 s at 16
    /// kHz), producing exactly 2,097,152 bytes; the cut is reported through the logging delegate
    /// when one was given.
    /// </summary>
    public (byte[] Wav, bool Cortado) EmWav(short[] amostras, int tetoDeBytes)
    {
        var maximo = MaximoDeAmostras(tetoDeBytes);
        var quantas = Math.Min(amostras.Length, maximo);
        var cortado = quantas < amostras.Length;

        if (cortado)
        {
            var segundosQueFicaram = (amostras.Length - quantas) / 16000.0;
            _registrar?.Invoke(
                $"Escuta: bloco de {amostras.Length} amostras passou do teto de {tetoDeBytes} bytes; " +
                $"cortei {segundosQueFicaram:0.0} s do fim e subi {BytesDoCabecalhoWav + quantas * 2} bytes.");
        }

        var wav = MontarWav(amostras, quantas);
        return (wav, cortado);
    }

    /// <summary>
    /// Writes a 44-byte PCM header: RIFF size is 36 plus the data bytes, then format 1 (PCM), one
    /// channel, 16,000 Hz, byte rate 32,000 (16,000 × 2 bytes), block align 2 and 16 bits per
    /// sample. For 1,000 samples: data 2,000 bytes, RIFF size 2,036, array length 2,044.
    /// </summary>
    private static byte[] MontarWav(short[] amostras, int quantas)
    {
        var bytesDosDados = quantas * 2;
        var wav = new byte[BytesDoCabecalhoWav + bytesDosDados];
        var arquivo = wav.AsSpan();

        Encoding.ASCII.GetBytes("RIFF", arquivo.Slice(0, 4));
        BinaryPrimitives.WriteUInt32LittleEndian(arquivo.Slice(4, 4), (uint)(36 + bytesDosDados));
        Encoding.ASCII.GetBytes("WAVE", arquivo.Slice(8, 4));
        Encoding.ASCII.GetBytes("fmt ", arquivo.Slice(12, 4));
        BinaryPrimitives.WriteUInt32LittleEndian(arquivo.Slice(16, 4), 16u);
        BinaryPrimitives.WriteUInt16LittleEndian(arquivo.Slice(20, 2), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(arquivo.Slice(22, 2), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(arquivo.Slice(24, 4), 16000u);
        BinaryPrimitives.WriteUInt32LittleEndian(arquivo.Slice(28, 4), 32000u);
        BinaryPrimitives.WriteUInt16LittleEndian(arquivo.Slice(32, 2), 2);
        BinaryPrimitives.WriteUInt16LittleEndian(arquivo.Slice(34, 2), 16);
        Encoding.ASCII.GetBytes("data", arquivo.Slice(36, 4));
        BinaryPrimitives.WriteUInt32LittleEndian(arquivo.Slice(40, 4), (uint)bytesDosDados);

        // Only the first quantas samples are written, little-endian as WAV requires.
        var dados = arquivo.Slice(BytesDoCabecalhoWav);
        for (var i = 0; i < quantas; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(dados.Slice(i * 2, 2), amostras[i]);
        }

        return wav;
    }

    /// <summary>
    /// Disposes the client created in the constructor; a handler passed in stays alive.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
    }
}
