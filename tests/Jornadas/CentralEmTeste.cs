using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using PrileZo.Central;
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo.Tests;

[CollectionDefinition(Nome)]
public sealed class ColecaoDaCentral : ICollectionFixture<CentralEmTeste>
{
    public const string Nome = "central";
}

/// <summary>
/// A clock the tests move by hand; only wall time is faked, so the server's own timeouts keep
/// real time.
/// </summary>
public sealed class RelogioDeTeste : TimeProvider
{
    public DateTimeOffset Agora { get; set; } = DateTimeOffset.UtcNow;
    public override DateTimeOffset GetUtcNow() => Agora;
}

/// <summary>An account with the session the app would hold for it.</summary>
public sealed record Conta(ServerApi Api, long Id, string Nick, string Emissora);

/// <summary>
/// The central stand-in, started once in-process on 127.0.0.1 (port 0) with the owner signed in.
/// The redirect URI gets a free loopback port, so parallel runs don't fight over 5050. Each test
/// opens its own accounts through the same sign-in the window runs.
/// </summary>
public sealed class CentralEmTeste : IAsyncLifetime
{
    private static int _contas;
    private WebApplication? _app;

    public RelogioDeTeste Relogio { get; } = new();
    public string Url { get; private set; } = "";
    public string ArquivoDaAtualizacao { get; } = Path.Combine(Path.GetTempPath(), $"jornadas-{Guid.NewGuid():N}.exe");
    public ServerApi Dono { get; private set; } = new();
    public const string ChavePix = "pix@loja.exemplo";
    public const string VersaoNova = "9.9.0";

    public async Task InitializeAsync()
    {
        File.WriteAllBytes(ArquivoDaAtualizacao, Enumerable.Range(0, 70_000).Select(i => (byte)(i * 7 % 251)).ToArray());
        _app = await Servidor.IniciarAsync("http://127.0.0.1:0", new Dictionary<string, string?>
        {
            ["Central:Dono"] = "dono_jornadas",
            ["Central:ChavePix"] = ChavePix,
            ["Central:RedirectUri"] = $"http://localhost:{PortaLivre()}/callback",
            ["Central:Atualizacao:Versao"] = VersaoNova,
            ["Central:Atualizacao:Arquivo"] = ArquivoDaAtualizacao,
        }, Relogio);
        Url = _app.Urls.First();
        Dono = Api();
        await EntrarAsync(Dono, "dono_jornadas");
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        File.Delete(ArquivoDaAtualizacao);
    }

    /// <summary>Changes a setting for the rest of the run, as the command line would have.</summary>
    public void Ajustar(string chave, string? valor) => _app!.Configuration["Central:" + chave] = valor;

    public ServerApi Api(string token = "") => new() { BaseUrl = Url, SessionToken = token };

    public static string Nick(string prefixo) => $"{prefixo}_{Interlocked.Increment(ref _contas)}";

    /// <summary>
    /// The window's sign-in up to the callback: public config, PKCE, the listener on the redirect
    /// URI, the authorize page followed as a browser would, the state checked.
    /// </summary>
    public async Task<(PublicKickConfig Cfg, string Code, string Verifier)> AutorizarAsync(ServerApi api, string nick)
    {
        var cfg = await api.PublicConfigAsync();
        var verifier = Pkce.Verifier(); var state = Pkce.State(); var challenge = Pkce.Challenge(verifier);
        var authorize = cfg.AuthorizationEndpoint + "?response_type=code&client_id=" + Uri.EscapeDataString(cfg.ClientId)
            + "&redirect_uri=" + Uri.EscapeDataString(cfg.RedirectUri) + "&scope=" + Uri.EscapeDataString(cfg.Scopes)
            + "&state=" + Uri.EscapeDataString(state) + "&code_challenge=" + Uri.EscapeDataString(challenge)
            + "&code_challenge_method=S256";
        using var espera = new OAuthListener().Abrir(new Uri(cfg.RedirectUri));
        using var cancelar = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var aguarda = espera.ReceberAsync(cancelar.Token);
        await NavegarAsync(authorize, nick);
        var callback = await aguarda;
        Assert.Equal("", callback.Error);
        Assert.Equal(state, callback.State);
        return (cfg, callback.Code, verifier);
    }

    // O navegador: abre a página, preenche o nick, autoriza e segue o redirecionamento até a porta do app.
    private static async Task NavegarAsync(string authorize, string nick)
    {
        using var navegador = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var pagina = await navegador.GetStringAsync(authorize);
        var campos = Regex.Matches(pagina, "<input type=\"hidden\" name=\"([^\"]+)\" value=\"([^\"]*)\">")
            .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        campos["nick"] = nick;
        campos["acao"] = "autorizar";
        var destino = new Uri(new Uri(authorize), Regex.Match(pagina, "<form method=\"post\" action=\"([^\"]+)\"").Groups[1].Value);
        using var resposta = await navegador.PostAsync(destino, new FormUrlEncodedContent(campos));
        Assert.Equal(HttpStatusCode.Redirect, resposta.StatusCode);
        using var volta = await navegador.GetAsync(resposta.Headers.Location);
        volta.EnsureSuccessStatusCode();
    }

    public async Task<LoginResponse> EntrarAsync(ServerApi api, string nick)
    {
        var (cfg, code, verifier) = await AutorizarAsync(api, nick);
        var login = await api.ExchangeAsync(code, verifier, cfg.RedirectUri);
        api.SessionToken = login.SessionToken;
        return login;
    }

    public async Task<LoginResponse> VincularEnvioAsync(ServerApi api, string nick)
    {
        var (cfg, code, verifier) = await AutorizarAsync(api, nick);
        return await api.LinkSenderAccountAsync(code, verifier, cfg.RedirectUri);
    }

    /// <summary>A signed-in account that is still pending (no request, no sender).</summary>
    public async Task<Conta> ContaNovaAsync(string prefixo)
    {
        var api = Api();
        var nick = Nick(prefixo);
        var login = await EntrarAsync(api, nick);
        return new Conta(api, login.User.KickUserId, nick, "");
    }

    /// <summary>Sign-in, access request, sender link and the owner's approval with a reason.</summary>
    public async Task<Conta> ContaLiberadaAsync(string prefixo)
    {
        var conta = await ContaNovaAsync(prefixo);
        await conta.Api.SubmitAccessRequestAsync("Ana", "Souza", "(11) 98765-4321", "dono_jornadas");
        var emissora = conta.Nick + "_e";
        await VincularEnvioAsync(conta.Api, emissora);
        await Dono.ActionAsync(conta.Id, "approve", "Pagou o plano pelo Pix");
        return conta with { Emissora = emissora };
    }

    /// <summary>An approved account with the required valid phrases and the automation consent.</summary>
    public async Task<Conta> ContaProntaAsync(string prefixo)
    {
        var conta = await ContaLiberadaAsync(prefixo);
        var policy = await conta.Api.ClientPolicyAsync();
        for (var i = 0; i < policy.RequiredAutomationMessages; i++)
            await conta.Api.AddMyMessageAsync($"Salve @{conta.Nick}, frase {i} da live de hoje");
        await conta.Api.SaveAutomationConsentAsync(true, conta.Emissora);
        return conta;
    }

    private static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }
}
