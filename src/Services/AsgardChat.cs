/*
 * Reads dates leniently from JSON, turns failed HTTP responses into typed exceptions with
 * Portuguese user messages, and runs the local side of an OAuth authorization with PKCE. For the
 * OAuth flow, OAuthListener.Abrir binds the loopback port from the redirect URI before the
 * authorization page opens. SecondaryAccountBrowser then opens that page, and
 * EsperaNaPorta.ReceberAsync accepts one redirect connection. It returns the code, state and error
 * and answers the browser with a status page. Disposing EsperaNaPorta stops the listener.
 * Disposing the browser wrapper closes its window and later deletes its temporary profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PrileZo.Services;

/// <summary>
/// Serves four types: DateTime, DateOnly and their nullable forms. Every read goes through
/// LerDateTime or LerDateOnly, so the same tolerant rules apply to all four.
/// </summary>
public sealed class DataTolerante : JsonConverterFactory
{
    public override bool CanConvert(Type tipo)
        => tipo == typeof(DateTime) || tipo == typeof(DateTime?)
        || tipo == typeof(DateOnly) || tipo == typeof(DateOnly?);

    public override JsonConverter? CreateConverter(Type tipo, JsonSerializerOptions opcoes)
    {
        if (tipo == typeof(DateTime)) return new ConversorDateTime();
        if (tipo == typeof(DateTime?)) return new ConversorDateTimeNulo();
        if (tipo == typeof(DateOnly)) return new ConversorDateOnly();
        // Only DateOnly? reaches this line, because the serializer asks the factory only for types
        // CanConvert accepted.
        return new ConversorDateOnlyNulo();
    }

    // toda data decodificada passa por AQUI — nunca DateTime.Parse cru
    private static DateTime? LerDateTime(ref Utf8JsonReader leitor)
    {
        // Null and non-string tokens give null. The non-nullable converters turn that into
        // default, so a JSON number in a DateTime field becomes DateTime.MinValue and does not
        // throw.
        if (leitor.TokenType == JsonTokenType.Null) return null;
        if (leitor.TokenType != JsonTokenType.String) return null;

        // This fast path takes the ISO 8601 forms; one with an offset comes back local, so it is
        // turned to UTC, and one without is taken as UTC, like the parse below. Anything else
        // falls back to that parse.
        if (leitor.TryGetDateTime(out DateTime direto))
            return direto.Kind == DateTimeKind.Local
                ? direto.ToUniversalTime()
                : DateTime.SpecifyKind(direto, DateTimeKind.Utc);

        // A zoned value is adjusted to UTC and a zone-free value is taken as UTC. For example, a
        // slash-separated date with no zone keeps its clock time with Kind Utc.
        if (DateTime.TryParse(leitor.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out DateTime solto))
            return solto;

        return null;
    }

    private static DateOnly? LerDateOnly(ref Utf8JsonReader leitor)
    {
        if (leitor.TokenType != JsonTokenType.String) return null;

        string bruto = leitor.GetString() ?? "";

        // The exact yyyy-MM-dd form is tried first. Other forms go through LerDateTime, which
        // reads the same token again because GetString does not advance the reader. A timestamp at
        // 23:30 with offset -03:00 therefore becomes the next UTC calendar day.
        if (DateOnly.TryParseExact(bruto, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateOnly exato))
            return exato;

        DateTime? quemSabe = LerDateTime(ref leitor);
        return quemSabe.HasValue ? DateOnly.FromDateTime(quemSabe.Value) : null;
    }

    private sealed class ConversorDateTime : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader leitor, Type tipo, JsonSerializerOptions opcoes)
            => LerDateTime(ref leitor) ?? default;

        /// <summary>
        /// WriteStringValue writes the ISO 8601 round-trip form, so a Utc value gets a trailing Z
        /// and reads back through the fast path.
        /// </summary>
        public override void Write(Utf8JsonWriter escritor, DateTime valor, JsonSerializerOptions opcoes)
            => escritor.WriteStringValue(valor);
    }

    private sealed class ConversorDateTimeNulo : JsonConverter<DateTime?>
    {
        public override DateTime? Read(ref Utf8JsonReader leitor, Type tipo, JsonSerializerOptions opcoes)
            => LerDateTime(ref leitor);

        public override void Write(Utf8JsonWriter escritor, DateTime? valor, JsonSerializerOptions opcoes)
        {
            if (!valor.HasValue) { escritor.WriteNullValue(); return; }
            escritor.WriteStringValue(valor.Value);
        }
    }

    private sealed class ConversorDateOnly : JsonConverter<DateOnly>
    {
        public override DateOnly Read(ref Utf8JsonReader leitor, Type tipo, JsonSerializerOptions opcoes)
            => LerDateOnly(ref leitor) ?? default;

        public override void Write(Utf8JsonWriter escritor, DateOnly valor, JsonSerializerOptions opcoes)
            => escritor.WriteStringValue(valor.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    private sealed class ConversorDateOnlyNulo : JsonConverter<DateOnly?>
    {
        public override DateOnly? Read(ref Utf8JsonReader leitor, Type tipo, JsonSerializerOptions opcoes)
            => LerDateOnly(ref leitor);

        public override void Write(Utf8JsonWriter escritor, DateOnly? valor, JsonSerializerOptions opcoes)
        {
            if (!valor.HasValue) { escritor.WriteNullValue(); return; }
            escritor.WriteStringValue(valor.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
    }
}
/// <summary>
/// Holds the HTTP status and the optional machine code from the error body. The subclasses below
/// fix the status at 401, 403 or 429.
/// </summary>
public class ErroDoServidorException : Exception
{
    public int Status { get; }
    public string? Codigo { get; }
    public ErroDoServidorException(int status, string mensagem, string? codigo = null) : base(mensagem)
    {
        Status = status;
        Codigo = codigo;
    }
}
public sealed class SessaoVencidaException : ErroDoServidorException
{
    /// <summary>
    /// A 401 always uses this fixed text, whatever the server body says.
    /// </summary>
    public const string Texto = "Sua sessão venceu. Entra de novo.";
    public SessaoVencidaException() : base(401, Texto) { }
}
public sealed class AcessoNegadoException : ErroDoServidorException
{
    public AcessoNegadoException(string mensagem, string? codigo = null) : base(403, mensagem, codigo) { }
}
public sealed class LimiteException : ErroDoServidorException
{
    /// <summary>
    /// When built by LancarSeFalhouAsync this value is always at least 1, because EsperaDoLimite
    /// returns either a rounded-up positive number or 60.
    /// </summary>
    public int EsperarSegundos { get; }
    public TimeSpan Esperar => TimeSpan.FromSeconds(EsperarSegundos);
    public LimiteException(int esperarSegundos, string mensagem, string? codigo = null) : base(429, mensagem, codigo)
        => EsperarSegundos = esperarSegundos;
}
/// <summary>
/// Deriving from TimeoutException lets existing catch blocks for timeouts still catch it, while the
/// message shown is the friendly text.
/// </summary>
public sealed class CentralDemorouException : TimeoutException
{
    public const string Texto = "A central demorou demais pra responder. Tenta de novo em instantes.";
    public CentralDemorouException(Exception causa) : base(Texto, causa) { }
}
/// <summary>
/// Derives from HttpRequestException for the same reason: handlers for network failures catch it
/// unchanged.
/// </summary>
public sealed class SemRedeException : HttpRequestException
{
    public const string Texto = "Não consegui falar com a central. Confere a internet e tenta de novo.";
    public SemRedeException(Exception causa) : base(Texto, causa) { }
}
public static class ErrosDoServidor
{
    public const string TextoGenerico = "Não consegui completar agora. Tenta de novo em instantes.";
    public const string TextoCentralComProblema = "A central está com problema. Já já volta.";
    public const string TextoSemAcesso = "Sem acesso. Fala com o ADM.";
    public const string FraseDoCatchAll = "Erro interno.";

    /// <summary>
    /// Returns quietly on 2xx. Otherwise the status checks run in this order: 401, 403, 429, 5xx,
    /// then everything else. Message priority is server phrase, then semFrase, then a default,
    /// except that 5xx skips semFrase and drops the catch-all phrase. Example: 500 with
    /// {"error":"Erro interno."} throws with TextoCentralComProblema.
    /// </summary>
    public static async Task LancarSeFalhouAsync(HttpResponseMessage resposta, string? semFrase = null)
    {
        if (resposta.IsSuccessStatusCode) return;

        int status = (int)resposta.StatusCode;
        // The body is read before branching. A failed read gives "", which LerErro turns into
        // three nulls.
        string corpo = await LerCorpoAsync(resposta);
        var (frase, codigo, retryAfterSeconds) = LerErro(corpo);

        if (status == (int)HttpStatusCode.Unauthorized) throw new SessaoVencidaException();
        if (status == (int)HttpStatusCode.Forbidden)
            throw new AcessoNegadoException(frase ?? semFrase ?? TextoSemAcesso, codigo);
        if (status == 429)
        {
            int esperar = EsperaDoLimite(resposta, retryAfterSeconds);
            // With no phrase and no retry hint, the message becomes "Muitas tentativas. Aguarda 60
            // s."
            throw new LimiteException(esperar, frase ?? $"Muitas tentativas. Aguarda {esperar} s.", codigo);
        }
        if (status >= 500)
            throw new ErroDoServidorException(status, FraseQueInstrui(frase) ?? TextoCentralComProblema, codigo);

        throw new ErroDoServidorException(status, frase ?? semFrase ?? TextoGenerico, codigo);
    }

    /// <summary>
    /// Returns null for blank text or for the catch-all phrase, compared trimmed and
    /// case-insensitively, so " erro interno. " is dropped. Any other text comes back untrimmed.
    /// </summary>
    public static string? FraseQueInstrui(string? frase)
        => string.IsNullOrWhiteSpace(frase) ? null
         : string.Equals(frase.Trim(), FraseDoCatchAll, StringComparison.OrdinalIgnoreCase) ? null
         : frase;

    /// <summary>
    /// Sources are tried in this order: a positive retryAfterSeconds from the body, then the
    /// Retry-After delta header, then the Retry-After date minus now, and finally 60. Values round
    /// up, so 1.2 becomes 2. Zero or negative values fall through to the next source.
    /// </summary>
    public static int EsperaDoLimite(HttpResponseMessage resposta, double? retryAfterSeconds)
    {
        if (retryAfterSeconds is > 0)
            return (int)Math.Ceiling(retryAfterSeconds.Value);

        var cabecalho = resposta.Headers.RetryAfter;
        if (cabecalho?.Delta is TimeSpan naqueleTanto && naqueleTanto.TotalSeconds > 0)
            return (int)Math.Ceiling(naqueleTanto.TotalSeconds);
        if (cabecalho?.Date is DateTimeOffset naDataTal)
        {
            double resta = (naDataTal - DateTimeOffset.UtcNow).TotalSeconds;
            if (resta > 0) return (int)Math.Ceiling(resta);
        }

        return 60;
    }

    public static (string? Frase, string? Codigo, double? RetryAfterSeconds) LerErro(string? corpo)
    {
        // Only a body whose trimmed text starts with '{' is parsed. Plain text or HTML error pages
        // give all nulls.
        if (string.IsNullOrWhiteSpace(corpo)) return default;

        string texto = corpo.Trim();
        if (!texto.StartsWith('{')) return default;

        try
        {
            using JsonDocument documento = JsonDocument.Parse(texto);
            JsonElement raiz = documento.RootElement;
            if (raiz.ValueKind != JsonValueKind.Object) return default;

            string? frase = null;
            // "error" wins over "message". The message field is used only when error is missing,
            // not a string, or blank, so {"error":"","message":"x"} yields x.
            if (raiz.TryGetProperty("error", out JsonElement e) && e.ValueKind == JsonValueKind.String)
                frase = e.GetString();
            if (string.IsNullOrWhiteSpace(frase)
                && raiz.TryGetProperty("message", out JsonElement m) && m.ValueKind == JsonValueKind.String)
                frase = m.GetString();

            string? codigo = null;
            if (raiz.TryGetProperty("code", out JsonElement c) && c.ValueKind == JsonValueKind.String)
                codigo = c.GetString();

            double? retryAfterSeconds = null;
            // Must be a JSON number. A string such as "30" is ignored, and EsperaDoLimite then
            // falls back to the headers.
            if (raiz.TryGetProperty("retryAfterSeconds", out JsonElement raf)
                && raf.ValueKind == JsonValueKind.Number && raf.TryGetDouble(out double espera))
                retryAfterSeconds = espera;

            // Phrase and code are trimmed, and whitespace-only values become null.
            return (string.IsNullOrWhiteSpace(frase) ? null : frase.Trim(),
                    string.IsNullOrWhiteSpace(codigo) ? null : codigo.Trim(),
                    retryAfterSeconds);
        }
        catch (JsonException)
        {
            // Text that starts with '{' but is not valid JSON also yields all nulls.
            return default;
        }
    }
    private static async Task<string> LerCorpoAsync(HttpResponseMessage resposta)
    {
        try { return await resposta.Content.ReadAsStringAsync(); }
        catch { return ""; }
    }
}
/// <summary>
/// ReceberAsync fills each field with "" when the query lacks it, never with null.
/// </summary>
public sealed record OAuthCallback(string Code, string State, string Error);
/// <summary>
/// Owns the TcpListener started by OAuthListener.Abrir. Dispose stops it, which also ends any
/// pending accept.
/// </summary>
public sealed class EsperaNaPorta : IDisposable
{
    private readonly TcpListener _listener;
    private readonly int _porta;
    internal EsperaNaPorta(TcpListener listener, int porta) { _listener = listener; _porta = porta; }

    public void Dispose() => _listener.Stop();

    /// <summary>
    /// Handles exactly one connection. The token cancels the wait for the browser, and a cancelled
    /// accept throws rather than returning an empty callback.
    /// </summary>
    public async Task<OAuthCallback> ReceberAsync(CancellationToken cancellationToken)
    {
        int redirectPort = _porta;

        using TcpClient client = await _listener.AcceptTcpClientAsync(cancellationToken);
        using NetworkStream stream = client.GetStream();
        using StreamReader reader = new(stream, Encoding.ASCII, true, leaveOpen: true);
        string requestLine = await reader.ReadLineAsync(cancellationToken) ?? "";
        // The headers are read up to the blank line, so the socket does not close on unread data.
        while (!string.IsNullOrEmpty(await reader.ReadLineAsync(cancellationToken))) { }
        // The target is the second token of the request line. For example, "GET
        // /callback?code=a&state=b HTTP/1.1" gives "/callback?code=a&state=b", and a missing token
        // gives "/". The localhost prefix makes an absolute Uri so that Query can be read.
        string target = requestLine.Split(' ').ElementAtOrDefault(1) ?? "/";
        Uri uri = new($"http://localhost:{redirectPort}{target}");
        // Each pair splits on its first '=' only, and a key with no '=' maps to "". ToDictionary
        // throws ArgumentException if the same key appears twice.
        Dictionary<string, string> query = uri.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', 2))
            .ToDictionary(x => Uri.UnescapeDataString(x[0]), x => x.Length > 1 ? Uri.UnescapeDataString(x[1]) : "");

        string erro = query.GetValueOrDefault("error", "");
        // Success means no error and a non-empty code. The state is returned as received for the
        // caller to compare.
        bool ok = erro.Length == 0 && query.GetValueOrDefault("code", "").Length > 0;
        byte[] html = Encoding.UTF8.GetBytes(PaginaDoRetorno(ok, erro));
        byte[] cabecalho = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type:text/html; charset=utf-8\r\nContent-Length:{html.Length}\r\nConnection:close\r\n\r\n");
        // The header goes first, then the body. An exact Content-Length and Connection:close let
        // the browser show the whole page when the socket closes on dispose.
        await stream.WriteAsync(cabecalho, cancellationToken);
        await stream.WriteAsync(html, cancellationToken);
        return new(query.GetValueOrDefault("code", ""), query.GetValueOrDefault("state", ""), query.GetValueOrDefault("error", ""));
    }

    /// <summary>
    /// The double-bracket placeholders are filled by PaginaDoRetorno. The script rewrites the
    /// address to /callback so the code and state do not stay in the visible URL, and the
    /// no-referrer meta keeps them out of outgoing requests.
    /// </summary>
    private const string Molde = """
<!DOCTYPE html>
<html lang="pt-BR">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1">
<meta name="referrer" content="no-referrer">
<title>Asgard · [[TITULO]]</title>
<style>
:root{--bg:#05070a;--card:#0e141b;--line:#1e2833;--line2:#2e3b48;
--ink:#e6edf2;--ink2:#b4c2cd;--ink3:#7c8b98;--ink4:#55636f;
--gelo:#6fc3e0;--aurora:#4fbf95;--sangue:#c7443a;--kick:#53fc18;
--mono:'IBM Plex Mono','Cascadia Mono',Consolas,monospace}
*{box-sizing:border-box;border-radius:0}
body{margin:0;min-height:100vh;display:grid;place-items:center;background:var(--bg);
color:var(--ink);font:15px/1.6 'Segoe UI',system-ui,sans-serif;padding:24px}
.card{width:min(460px,100%);border:1px solid var(--line);border-top:2px solid var(--gelo);
background:var(--card);padding:28px 30px 24px}
.marca{display:flex;align-items:center;gap:10px;padding-bottom:16px;border-bottom:1px solid var(--line)}
.losango{width:13px;height:13px;border:1.5px solid var(--gelo);transform:rotate(45deg)}
.nome{font-size:14px;letter-spacing:.22em;color:var(--ink2)}
h1{margin:20px 0 0;font-size:21px;font-weight:600;letter-spacing:.01em}
.det{margin:12px 0 0;font-family:var(--mono);font-size:12px;color:var(--ink3);
border-left:2px solid var(--line2);padding-left:10px}
.estado{margin:22px 0 0;display:flex;align-items:center;gap:9px;
border:1px solid var(--line);padding:11px 13px}
.ponto{width:6px;height:6px;background:var(--aurora);flex:0 0 6px}
.falha .ponto{background:var(--sangue)}
.falha .card{border-top-color:var(--sangue)}
.estado-txt{font-size:13px;color:var(--ink2)}
.kick{margin-left:auto;font-family:var(--mono);font-size:12px;letter-spacing:.06em;color:var(--kick)}
.falha .kick{color:var(--ink4)}
.conduta{margin:18px 0 0;padding-top:15px;border-top:1px solid var(--line);
font-size:13px;color:var(--ink3)}
</style>
</head>
<body class="[[TOM]]">
<main class="card">
<div class="marca"><span class="losango"></span><span class="nome">ASGARD</span></div>
<h1>[[FRASE]]</h1>
[[DETALHE]]
<div class="estado">
<span class="ponto"></span>
<span class="estado-txt">[[SELO]]</span>
<span class="kick">KICK</span>
</div>
<p class="conduta">[[CONDUTA]]</p>
</main>
<script>history.replaceState(null,'','/callback')</script>
</body>
</html>
""";

    private static string PaginaDoRetorno(bool ok, string erro)
    {
        string titulo = ok ? "Conexão concluída" : "Conexão não concluída";
        string selo = ok ? "Conexão autorizada" : "Conexão recusada";
        // access_denied is treated as the user cancelling, so it gets its own sentence and no
        // detail paragraph.
        string frase = ok
            ? "A sua conta da Kick está conectada."
            : erro == "access_denied"
                ? "Você cancelou na tela da Kick. Nada foi conectado."
                : "A Kick não concluiu a conexão.";
        string conduta = ok
            ? "Pode fechar esta aba e voltar para o Asgard Chat."
            : "Feche esta aba, volte para o Asgard Chat e peça a conexão de novo.";
        // Only erro comes from outside, so it is the only text passed through Escapar. The other
        // inserted strings are fixed.
        string detalhe = !ok && erro.Length > 0 && erro != "access_denied"
            ? "<p class=\"det\">A Kick respondeu: " + Escapar(erro) + "</p>"
            : "";

        return Molde
            .Replace("[[TITULO]]", titulo)
            .Replace("[[SELO]]", selo)
            .Replace("[[FRASE]]", frase)
            .Replace("[[CONDUTA]]", conduta)
            .Replace("[[DETALHE]]", detalhe)
            .Replace("[[TOM]]", ok ? "ok" : "falha");
    }

    /// <summary>
    /// "&amp;" is replaced first, so the entities produced by the later replacements are not
    /// escaped again. For example, "&lt;b&gt;" becomes "&amp;lt;b&amp;gt;".
    /// </summary>
    private static string Escapar(string s) => s
        .Replace("&", "&amp;").Replace("<", "&lt;")
        .Replace(">", "&gt;").Replace("\"", "&quot;");
}
public sealed class OAuthListener
{
    /// <summary>
    /// Rejects a non-loopback redirect URI. It binds the IPv4 loopback address on the URI's port,
    /// and must run before the authorization page opens so the redirect has a listener.
    /// </summary>
    public EsperaNaPorta Abrir(Uri redirectUri)
    {
        if (!redirectUri.IsLoopback) throw new InvalidOperationException("A Redirect URI deve usar localhost.");
        var listener = new TcpListener(IPAddress.Loopback, redirectUri.Port);
        listener.Start();
        return new EsperaNaPorta(listener, redirectUri.Port);
    }
}
/// <summary>
/// All values are base64url without padding. The 48-byte verifier gives 64 characters, the 24-byte
/// state gives 32, and the 32-byte SHA-256 challenge gives 43.
/// </summary>
public static class Pkce
{
    public static string Verifier() => B64(RandomNumberGenerator.GetBytes(48));
    public static string State() => B64(RandomNumberGenerator.GetBytes(24));
    public static string Challenge(string verifier) => B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    private static string B64(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
/// <summary>
/// Opens the authorization page in its own app-style window with a fresh temporary profile, so the
/// sign-in there does not share cookies with the user's usual browser session.
/// </summary>
public sealed class SecondaryAccountBrowser : IDisposable
{
    private readonly Process? _process;
    private readonly string? _profileFolder;

    private SecondaryAccountBrowser(Process? process, string? profileFolder)
    {
        _process = process;
        _profileFolder = profileFolder;
    }

    public static SecondaryAccountBrowser Open(string authorizationUrl)
    {
        // Only absolute https URLs are accepted; anything else throws before any process starts.
        if (!Uri.TryCreate(authorizationUrl, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("A URL de autorização da conta de envio é inválida.");

        string? browserPath = FindEdgePath();
        if (browserPath is null)
        {
            // Fallback to the shell's default handler. With null process and folder, Dispose has
            // nothing to close or delete.
            Process.Start(new ProcessStartInfo(authorizationUrl) { UseShellExecute = true });
            return new SecondaryAccountBrowser(null, null);
        }

        // A GUID in "N" format gives each call its own profile folder.
        string profileFolder = Path.Combine(Path.GetTempPath(), "AsgardChat", "SecondaryAuth", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(profileFolder);
        // Each ArgumentList entry is passed as a separate argument, so a URL containing '&' is not
        // split. --app opens a window without browser chrome, and --user-data-dir points at the
        // throwaway profile.
        var startInfo = new ProcessStartInfo(browserPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "--app=" + authorizationUrl,
                "--user-data-dir=" + profileFolder,
                "--no-first-run",
                "--no-default-browser-check",
                "--disable-sync",
                "--window-size=930,780"
            }
        };
        Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Não foi possível abrir o navegador da conta de envio.");
        return new SecondaryAccountBrowser(process, profileFolder);
    }

    /// <summary>
    /// Asks the window to close, ignoring errors because the process may exit between the check and
    /// the call. The finally block always releases the handle and schedules the folder deletion.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_process is not null && !_process.HasExited)
                _process.CloseMainWindow();
        }
        catch
        {
        }
        finally
        {
            _process?.Dispose();
            ScheduleProfileCleanup(_profileFolder);
        }
    }

    /// <summary>
    /// Candidates are tried in order: the per-user registry, the machine registry, then the usual
    /// install folders. The first path that exists as a file wins, and blank entries from failed
    /// registry reads are skipped.
    /// </summary>
    private static string? FindEdgePath()
    {
        var candidates = new List<string?>
        {
            ReadEdgeAppPath(Microsoft.Win32.Registry.CurrentUser),
            ReadEdgeAppPath(Microsoft.Win32.Registry.LocalMachine),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe")
        };
        return candidates.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
    }

    private static string? ReadEdgeAppPath(Microsoft.Win32.RegistryKey root)
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe");
            // GetValue(null) reads the key's default value, which holds the executable path.
            return key?.GetValue(null) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs unawaited on the thread pool. The 45-second delay gives the closing browser time to
    /// release profile files, and any deletion error is swallowed, which can leave the folder
    /// behind.
    /// </summary>
    private static void ScheduleProfileCleanup(string? profileFolder)
    {
        if (string.IsNullOrWhiteSpace(profileFolder)) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(45));
            try
            {
                if (Directory.Exists(profileFolder))
                    Directory.Delete(profileFolder, recursive: true);
            }
            catch
            {
            }
        });
    }
}
