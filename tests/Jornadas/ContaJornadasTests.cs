/*
 * Runs account journeys end to end against a shared test instance of the central, supplied by the
 * xUnit collection fixture. Each test makes its own account with a unique nick through helpers
 * such as ContaNovaAsync, ContaLiberadaAsync or ContaProntaAsync. It then calls ServerApi as that
 * account, or as the owner through central.Dono. The central's clock and settings are shared by
 * the whole collection: a setting changed with Ajustar is reset in finally, but moving the clock
 * is not undone.
 */
using System.Security.Cryptography;
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo.Tests;

/// <summary>Sign-in, access, sender account, subscription, admin, updates and sign-out.</summary>
[Collection(ColecaoDaCentral.Nome)]
public class ContaJornadasTests(CentralEmTeste central)
{
    [Fact]
    public async Task Login_PelaPaginaDaKick_AbreSessaoDeContaPendente()
    {
        // Api() with no argument gives a client without a session token.
        var api = central.Api();
        var nick = CentralEmTeste.Nick("login");

        // After this sign-in, MeAsync on the same api answers as the new account, so the session
        // is held by that client.
        var login = await central.EntrarAsync(api, nick);

        Assert.NotEqual("", login.SessionToken);
        var eu = await api.MeAsync();
        Assert.Equal(nick, eu.Name);
        Assert.Equal(UserRole.Pending, eu.Role);
        Assert.False(eu.HasAppAccess);
        // A fresh sign-in is Pending without app access, while the owner client stays Owner.
        Assert.Equal(UserRole.Owner, (await central.Dono.MeAsync()).Role);
    }

    [Fact]
    public async Task PedidoDeAcesso_AprovadoPeloDonoComMotivo_LiberaOApp()
    {
        var conta = await central.ContaNovaAsync("pedido");
        var cadastro = await conta.Api.SubmitAccessRequestAsync("Bruna", "Lima", "11 91234-5678", "dono_jornadas");
        await central.VincularEnvioAsync(conta.Api, conta.Nick + "_e");
        Assert.True(cadastro.HasCompleteAccessRequest);
        Assert.Contains(await central.Dono.PendingAsync(), u => u.KickUserId == conta.Id);

        // Approval takes a reason; an empty one is refused with 400 further below.
        var acao = await central.Dono.ActionAsync(conta.Id, "approve", "Pagou o plano pelo Pix");

        Assert.NotEqual("", acao.Message);
        var eu = await conta.Api.MeAsync();
        Assert.True(eu.HasAppAccess);
        Assert.Equal(UserRole.User, eu.Role);
        Assert.NotNull(eu.AssinaturaVenceEm);
        Assert.DoesNotContain(await central.Dono.PendingAsync(), u => u.KickUserId == conta.Id);
        Assert.Contains(await conta.Api.ParticipantsAsync(), u => u.KickUserId == conta.Id);
        // After approval, the account sees at least two online channels, and TestServerAsync only
        // has to return text holding a contas key.
        Assert.True((await conta.Api.DashboardStatsAsync()).OnlineChannels >= 2);
        Assert.Contains("\"contas\"", await conta.Api.TestServerAsync());
    }

    [Fact]
    public async Task ContaDeEnvio_VinculadaPelaPaginaDaKick_FicaAtiva()
    {
        var conta = await central.ContaNovaAsync("vinculo");
        var emissora = conta.Nick + "_e";

        var resposta = await central.VincularEnvioAsync(conta.Api, emissora);

        Assert.True(resposta.SenderAuthenticated);
        Assert.Equal(emissora, resposta.User.SenderKickName);
        var status = await conta.Api.AccountsStatusAsync();
        Assert.True(status.SenderLinked && status.SenderAuthenticated);
        // With a working sender link there is nothing to restore, so RestaurarEmissoraAsync
        // returns null.
        Assert.Null(await conta.Api.RestaurarEmissoraAsync());
    }

    [Fact]
    public async Task Renovacao_SomaOsDiasDoPlanoAoVencimento()
    {
        var conta = await central.ContaLiberadaAsync("renova");
        var antes = await conta.Api.MeAsync();

        await central.Dono.ActionAsync(conta.Id, "renew");

        var depois = await conta.Api.MeAsync();
        // Renewal adds Cobranca.DiasPadrao days to the previous due date, not to the current time;
        // 30 plan days move it exactly 30 days later.
        Assert.Equal(antes.AssinaturaVenceEm!.Value.AddDays(antes.Cobranca!.DiasPadrao), depois.AssinaturaVenceEm);
    }

    [Fact]
    public async Task AssinaturaVencida_BloqueiaOEnvio_AteORenovar()
    {
        // Aprovada num plano de 1 dia; o relógio da central passa do vencimento e dos 3 dias de carência.
        central.Ajustar("DiasDoPlano", "1");
        Conta conta;
        try { conta = await central.ContaProntaAsync("vencida"); }
        finally { central.Ajustar("DiasDoPlano", null); }
        // Five days passes the one-day plan plus the three days of grace.
        central.Relogio.Agora += TimeSpan.FromDays(5);

        Assert.True((await conta.Api.MeAsync()).SubscriptionOverdue);
        var bloqueado = await conta.Api.SendAutomationAsync();
        Assert.Equal(EnvioTipo.SemAcesso, bloqueado.Tipo);
        Assert.Equal("assinatura_vencida", bloqueado.Codigo);
        // An overdue account can still read the Pix key so it can pay.
        Assert.Equal(CentralEmTeste.ChavePix, await conta.Api.ChavePixAsync());

        // Renewing with a reason lifts the block at once, as the next send shows.
        await central.Dono.ActionAsync(conta.Id, "renew", "Renovou pelo Pix");

        Assert.False((await conta.Api.MeAsync()).SubscriptionOverdue);
        Assert.Equal(EnvioTipo.Enviado, (await conta.Api.SendAutomationAsync()).Tipo);
    }

    [Fact]
    public async Task Adm_VeListas_TrocaCanal_MexeNasFrases_EVePresenca()
    {
        var dono = central.Dono;
        var conta = await central.ContaNovaAsync("adm");
        Assert.Contains(await dono.PendingAsync(), u => u.KickUserId == conta.Id);
        Assert.Contains(await dono.UsersAsync(), u => u.KickUserId == conta.Id);

        var novoCanal = conta.Nick.ToLowerInvariant() + "-tv";
        // The returned user carries the slug that was just set.
        Assert.Equal(novoCanal, (await dono.AdminSetChannelAsync(conta.Id, novoCanal)).ChannelSlug);

        await dono.AdminAddMessageAsync(conta.Id, "Primeira frase posta pelo ADM");
        await dono.AdminAddMessageAsync(conta.Id, "Segunda frase posta pelo ADM");
        // Indices are zero-based positions in the account's list, so editing 0 and then deleting 1
        // leaves only the corrected first phrase.
        await dono.AdminEditMessageAsync(conta.Id, 0, "Primeira frase corrigida pelo ADM");
        await dono.AdminDeleteMessageAsync(conta.Id, 1);
        var acervo = (await dono.MessagesAsync()).Single(m => m.KickUserId == conta.Id);
        Assert.Equal(["Primeira frase corrigida pelo ADM"], acervo.Messages);

        // A call made as the account before reading presence is what lets it show as open there.
        await conta.Api.MeAsync();
        var presenca = await dono.AppPresenceAsync();
        // Finding the entry by @ plus the new channel also confirms that the channel change
        // reached presence.
        var dela = Assert.Single(presenca.Users, u => u.DisplayText.Contains("@" + novoCanal));
        Assert.True(dela.AppOpen);
        Assert.NotEqual("", dela.VersaoCliente);
        Assert.Equal(presenca.TotalAccounts, presenca.OpenAccounts + presenca.ClosedAccounts);
    }

    [Fact]
    public async Task Atualizacao_AnunciaVersao_EODownloadConfereTamanhoESha256()
    {
        var api = central.Api();

        var update = await api.GetUpdateInfoAsync();

        Assert.Equal(CentralEmTeste.VersaoNova, update.Version);
        // A blank DownloadUrl falls back to BaseUrl, with any trailing slash removed, plus
        // /download.
        var url = string.IsNullOrWhiteSpace(update.DownloadUrl) ? api.BaseUrl.TrimEnd('/') + "/download" : update.DownloadUrl;
        using var http = new HttpClient();
        var baixado = await http.GetByteArrayAsync(url);
        Assert.Equal(update.SizeBytes, baixado.LongLength);
        // The hash is compared as lowercase hex, so the announced value must be lowercase.
        Assert.Equal(update.Sha256, Convert.ToHexString(SHA256.HashData(baixado)).ToLowerInvariant());
    }

    [Fact]
    public async Task Sair_AvisaACentral_EOTokenDeixaDeValer()
    {
        var conta = await central.ContaNovaAsync("sair");

        await conta.Api.DisconnectAsync();

        // After disconnecting, the same client's token is rejected as an expired session.
        await Assert.ThrowsAsync<SessaoVencidaException>(conta.Api.MeAsync);
    }

    [Fact]
    public async Task Erros_SessaoAdmECodeDaKick()
    {
        await Assert.ThrowsAsync<SessaoVencidaException>(central.Api().MeAsync);
        await Assert.ThrowsAsync<SessaoVencidaException>(central.Api("token-que-nao-existe").MeAsync);

        // Code com outro verifier é recusado, e o code não volta a valer depois disso.
        var api = central.Api();
        var (cfg, code, verifier) = await central.AutorizarAsync(api, CentralEmTeste.Nick("pkce"));
        // A fresh random verifier is refused with 400, and the right verifier then fails as well,
        // because the code no longer works after that first attempt.
        Assert.Equal(400, (await Assert.ThrowsAsync<ErroDoServidorException>(() => api.ExchangeAsync(code, Pkce.Verifier(), cfg.RedirectUri))).Status);
        Assert.Equal(400, (await Assert.ThrowsAsync<ErroDoServidorException>(() => api.ExchangeAsync(code, verifier, cfg.RedirectUri))).Status);

        var pendente = await central.ContaNovaAsync("erros");
        // Every admin call made by a pending account, self-approval included, must raise
        // AcessoNegadoException.
        Func<Task>[] soDoAdm =
        [
            pendente.Api.PendingAsync, pendente.Api.UsersAsync, pendente.Api.MessagesAsync, pendente.Api.AppPresenceAsync,
            () => pendente.Api.ActionAsync(pendente.Id, "approve", "Eu mesma me aprovo"),
            () => pendente.Api.AdminSetChannelAsync(pendente.Id, "canal-proprio"),
        ];
        foreach (var chamada in soDoAdm)
            await Assert.ThrowsAsync<AcessoNegadoException>(chamada);
        // For its own phrases, the pending account is refused with the code aguardando_aprovacao
        // rather than a bare denial.
        Assert.Equal("aguardando_aprovacao", (await Assert.ThrowsAsync<AcessoNegadoException>(pendente.Api.MyMessageAsync)).Codigo);

        // Cadastro sem telefone e aprovação sem motivo voltam com 400.
        Assert.Equal(400, (await Assert.ThrowsAsync<ErroDoServidorException>(() => pendente.Api.SubmitAccessRequestAsync("Ana", "Souza", "123", "dono"))).Status);
        Assert.Equal(400, (await Assert.ThrowsAsync<ErroDoServidorException>(() => central.Dono.ActionAsync(pendente.Id, "approve", ""))).Status);
    }
}
