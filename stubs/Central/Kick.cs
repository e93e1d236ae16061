// -----------------------------------------------------------------------------
// Stand-ins da Kick, que não existe nesta máquina:
// - LoginDaKick: a página de autorização (pede um nick e volta ao redirect URI
//   com code e state, ou error=access_denied) e a troca do code, que confere de
//   verdade o PKCE S256 contra o verifier e o redirect URI do pedido.
// - ChatDaKick: a entrega no chat (fica registrada aqui; nada sai da máquina) e
//   se um canal está ao vivo (o ajuste Central:ForaDoAr; todos ao vivo por padrão).
// -----------------------------------------------------------------------------
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;

namespace PrileZo.Central;

/// <summary>
/// Kick's sign-in, plain. A code lives ten minutes and is spent on the first exchange attempt,
/// right or wrong. Each nick keeps one Kick user id for the life of the process.
/// </summary>
public sealed partial class LoginDaKick(Ajustes ajustes, TimeProvider relogio)
{
    private sealed record Pedido(string Nick, string Challenge, string RedirectUri, DateTimeOffset ValeAte);

    private readonly object _trava = new();
    private readonly Dictionary<string, Pedido> _codigos = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _ids = new(StringComparer.OrdinalIgnoreCase);

    public const string Escopos = "user:read channel:read chat:write";

    [GeneratedRegex("^[A-Za-z0-9_]{3,25}$")]
    private static partial Regex NickValido();

    /// <summary>What is wrong with an authorize request, or null when it may proceed.</summary>
    public string? ErroDoPedido(IQueryCollection q)
    {
        if (q["client_id"] != ajustes.ClientId) return "client_id desconhecido.";
        if (q["redirect_uri"] != ajustes.RedirectUri) return "redirect_uri não cadastrado para este app.";
        if (q["response_type"] != "code") return "response_type precisa ser code.";
        if (q["code_challenge_method"] != "S256") return "code_challenge_method precisa ser S256.";
        if (((string?)q["code_challenge"] ?? "").Length != 43) return "code_challenge ausente ou inválido.";
        return null;
    }

    /// <summary>The page that asks which Kick account signs in; the request rides in hidden fields.</summary>
    public string Pagina(IQueryCollection q, string aviso = "")
    {
        var campos = string.Concat(new[] { "response_type", "client_id", "redirect_uri", "scope", "state", "code_challenge", "code_challenge_method" }
            .Select(k => $"<input type=\"hidden\" name=\"{k}\" value=\"{WebUtility.HtmlEncode(q[k])}\">"));
        var recado = aviso.Length > 0 ? $"<p style=\"color:#c7443a\">{WebUtility.HtmlEncode(aviso)}</p>" : "";
        return $"""
<!DOCTYPE html><html lang="pt-BR"><head><meta charset="utf-8"><title>Kick (stand-in) · entrar</title></head>
<body style="font-family:sans-serif;max-width:420px;margin:40px auto">
<h1>Kick (stand-in)</h1>
<p>Entrar em <b>{WebUtility.HtmlEncode(q["client_id"])}</b> com as permissões: {WebUtility.HtmlEncode(q["scope"])}.</p>
{recado}<form method="post" action="/kick/authorize">{campos}
<label>Nick da Kick <input name="nick" autofocus></label>
<p><button name="acao" value="autorizar">Autorizar</button> <button name="acao" value="cancelar">Cancelar</button></p>
</form></body></html>
""";
    }

    /// <summary>
    /// The form's answer: the address to send the browser to, or null with the nick's fault in
    /// <paramref name="aviso"/>. Cancel goes back with error=access_denied.
    /// </summary>
    public string? Autorizar(IFormCollection f, out string aviso)
    {
        aviso = "";
        string redirect = f["redirect_uri"].ToString(), state = f["state"].ToString();
        if (f["acao"] == "cancelar")
            return QueryHelpers.AddQueryString(redirect, new Dictionary<string, string?> { ["error"] = "access_denied", ["state"] = state });

        var nick = f["nick"].ToString().Trim().TrimStart('@');
        if (!NickValido().IsMatch(nick))
        {
            aviso = "Nick da Kick tem de 3 a 25 letras, números ou _.";
            return null;
        }

        var code = B64(RandomNumberGenerator.GetBytes(32));
        lock (_trava)
            _codigos[code] = new Pedido(nick, f["code_challenge"].ToString(), redirect, relogio.GetUtcNow().AddMinutes(10));
        return QueryHelpers.AddQueryString(redirect, new Dictionary<string, string?> { ["code"] = code, ["state"] = state });
    }

    /// <summary>
    /// Exchanges a code: it must exist, be in time, come with the same redirect URI and with the
    /// verifier whose SHA-256 (base64url) is the challenge. Returns the nick and its Kick id, or the
    /// fault.
    /// </summary>
    public (string Nick, long Id)? Trocar(string code, string verifier, string redirectUri, out string erro)
    {
        erro = "";
        Pedido? pedido;
        lock (_trava)
        {
            _codigos.Remove(code, out pedido);
        }
        if (pedido is null || pedido.ValeAte < relogio.GetUtcNow())
            erro = "O code da Kick não vale (já usado, vencido ou desconhecido).";
        else if (pedido.RedirectUri != redirectUri)
            erro = "O redirect_uri não é o mesmo do pedido.";
        else if (verifier.Length is < 43 or > 128 || B64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != pedido.Challenge)
            erro = "O verifier não confere com o code_challenge (PKCE).";
        if (erro.Length > 0) return null;

        lock (_trava)
        {
            if (!_ids.TryGetValue(pedido!.Nick, out var id))
                _ids[pedido.Nick] = id = 10_000 + _ids.Count + 1;
            return (pedido.Nick, id);
        }
    }

    private static string B64(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>
/// Kick's chat and live status. A message is kept per channel; Kick refuses a message identical
/// to the same sender's previous one in that channel.
/// </summary>
public sealed class ChatDaKick(Ajustes ajustes, TimeProvider relogio)
{
    public sealed record Mensagem(string Remetente, string Texto, DateTimeOffset Em);

    private readonly object _trava = new();
    private readonly Dictionary<string, List<Mensagem>> _chats = new(StringComparer.OrdinalIgnoreCase);
    // Todos os canais no ar entraram ao vivo quando a central subiu.
    private readonly DateTimeOffset _noArDesde = relogio.GetUtcNow();

    public bool AoVivo(string canal) => canal.Length > 0 && !ajustes.ForaDoAr.Contains(canal.ToLowerInvariant());

    public DateTimeOffset? AoVivoDesde(string canal) => AoVivo(canal) ? _noArDesde : null;

    public bool Entregar(string canal, string remetente, string texto)
    {
        lock (_trava)
        {
            if (!_chats.TryGetValue(canal, out var chat)) _chats[canal] = chat = new();
            var anterior = chat.LastOrDefault(m => string.Equals(m.Remetente, remetente, StringComparison.OrdinalIgnoreCase));
            if (anterior is not null && string.Equals(anterior.Texto.Trim(), texto.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            chat.Add(new Mensagem(remetente, texto, relogio.GetUtcNow()));
            return true;
        }
    }
}
