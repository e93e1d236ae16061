/*
 * Runs the sending journeys against the shared central fixture. They cover consent, the outcomes
 * of one send call, phrase editing within the policy, generated suggestions, the readiness
 * diagnostic, the sender's extract and what a receiving channel sees. ContaLiberadaAsync gives an
 * approved account and ContaProntaAsync one ready to send, so each test starts at the step it
 * needs. A send returns an EnvioTipo with a wait in seconds, and the tests move the central's
 * clock instead of sleeping.
 */
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo.Tests;

/// <summary>Consent, the send loop's answers, phrases, drafts, diagnostic, extract and received comments.</summary>
[Collection(ColecaoDaCentral.Nome)]
public class EnvioJornadasTests(CentralEmTeste central)
{
    [Fact]
    public async Task Termo_AceitoERevogado_ComoACentralConfirma()
    {
        var conta = await central.ContaLiberadaAsync("termo");

        // Consent is tied to the account's own sender slug; any other slug is refused with 400, as
        // checked at the end.
        await conta.Api.SaveAutomationConsentAsync(true, conta.Emissora);
        var aceito = await conta.Api.AutomationStatusAsync();
        await conta.Api.SaveAutomationConsentAsync(false, conta.Emissora);

        Assert.True(aceito.Accepted);
        Assert.Equal(conta.Emissora, aceito.ChannelSlug);
        Assert.False((await conta.Api.AutomationStatusAsync()).Accepted);
        Assert.Equal(400, (await Assert.ThrowsAsync<ErroDoServidorException>(() => conta.Api.SaveAutomationConsentAsync(true, "outra_conta"))).Status);
    }

    [Fact]
    public async Task Envio_SemAcervoParaEnvia_EsperaACadencia_ESemAcessoPara()
    {
        var conta = await central.ContaLiberadaAsync("envio");
        await conta.Api.SaveAutomationConsentAsync(true, conta.Emissora);

        // With no phrases saved, the send answers SemAcervo with a wait of zero.
        var semAcervo = await conta.Api.SendAutomationAsync();
        Assert.Equal((EnvioTipo.SemAcervo, 0), (semAcervo.Tipo, semAcervo.EsperarSegundos));

        var policy = await conta.Api.ClientPolicyAsync();
        // Adds exactly the number of phrases the policy requires before sending is allowed.
        for (var i = 0; i < policy.RequiredAutomationMessages; i++)
            await conta.Api.AddMyMessageAsync($"Boa noite, frase {i} do acervo");
        var enviado = await conta.Api.SendAutomationAsync();
        Assert.Equal(EnvioTipo.Enviado, enviado.Tipo);
        Assert.NotEqual("", enviado.Slug);

        var cadencia = await conta.Api.SendAutomationAsync();
        Assert.Equal(EnvioTipo.Cadencia, cadencia.Tipo);
        // The cadence answer repeats the wait that came with the successful send.
        Assert.Equal(enviado.EsperarSegundos, cadencia.EsperarSegundos);
        // The text endpoint reports the same state as COOLDOWN.
        Assert.Equal("COOLDOWN", await conta.Api.SendNextAutomationMessageAsync());

        // Moving the shared clock forward by exactly the wait is enough to send again.
        central.Relogio.Agora += TimeSpan.FromSeconds(cadencia.EsperarSegundos);
        Assert.Equal(EnvioTipo.Enviado, (await conta.Api.SendAutomationAsync()).Tipo);

        var pendente = await central.ContaNovaAsync("semacesso");
        // A pending account gets the SemAcesso outcome rather than an exception.
        Assert.Equal(EnvioTipo.SemAcesso, (await pendente.Api.SendAutomationAsync()).Tipo);
    }

    [Fact]
    public async Task KickExpirada_ParaPelaEmissora_AteVincularOutraConta()
    {
        var conta = await central.ContaProntaAsync("expirada");
        // Marks this sender's link as expired on the central side.
        central.Ajustar("KickExpirada", conta.Emissora);

        var parou = await conta.Api.SendAutomationAsync();
        Assert.Equal((EnvioTipo.KickExpirou, true), (parou.Tipo, parou.PelaEmissora));
        var status = await conta.Api.AccountsStatusAsync();
        Assert.Equal((true, false), (status.SenderLinked, status.SenderAuthenticated));
        // Restoring the same expired link fails; linking a different sender account is what
        // recovers sending.
        Assert.False((await conta.Api.RestaurarEmissoraAsync())!.Ok);

        var outra = conta.Nick + "_n";
        Assert.True((await central.VincularEnvioAsync(conta.Api, outra)).SenderAuthenticated);
        // Consent must be saved again for the new sender slug before sending works.
        await conta.Api.SaveAutomationConsentAsync(true, outra);
        Assert.Equal(EnvioTipo.Enviado, (await conta.Api.SendAutomationAsync()).Tipo);
    }

    [Fact]
    public async Task Frases_IncluirEditarApagar_DentroDaPolitica()
    {
        var conta = await central.ContaLiberadaAsync("frases");
        var api = conta.Api;
        var policy = await api.ClientPolicyAsync();

        await api.AddMyMessageAsync("Primeira frase do acervo");
        await api.EditMyMessageAsync(0, "Primeira frase, agora editada");
        var acervo = await api.AddMyMessageAsync("Segunda frase do acervo");
        Assert.Equal(["Primeira frase, agora editada", "Segunda frase do acervo"], acervo.Messages);
        // Each saved phrase is reported valid by Linhas().
        Assert.All(acervo.Linhas(), l => Assert.True(l.Valida));
        // Deleting index 0 moves the second phrase into its place.
        Assert.Equal(["Segunda frase do acervo"], (await api.DeleteMyMessageAsync(0)).Messages);

        // The lengths are one below the minimum and one above the maximum, plus an edit at an
        // index past the end; all three must give 400.
        Func<Task>[] foraDaPolitica =
        [
            () => api.AddMyMessageAsync(new string('a', policy.MinMessageLength - 1)),
            () => api.AddMyMessageAsync(new string('a', policy.MaxMessageLength + 1)),
            () => api.EditMyMessageAsync(5, "Frase que não tem onde ficar"),
        ];
        foreach (var chamada in foraDaPolitica)
            Assert.Equal(400, (await Assert.ThrowsAsync<ErroDoServidorException>(chamada)).Status);

        // Fills up to MaxSavedMessages, counting from what is already stored, so that exactly one
        // more addition goes over the limit.
        for (var i = (await api.MyMessageAsync()).Messages.Count; i < policy.MaxSavedMessages; i++)
            await api.AddMyMessageAsync($"Frase de número {i} no acervo");
        Assert.Equal(400, (await Assert.ThrowsAsync<ErroDoServidorException>(() => api.AddMyMessageAsync("Uma frase a mais que o teto"))).Status);
    }

    [Fact]
    public async Task Sugestoes_SemEstiloAdotaOPrimeiro_AprovadaViraFrase_RecusadaSai()
    {
        var api = (await central.ContaLiberadaAsync("heimdall")).Api;
        var estado = await api.HeimdallEstadoAsync();
        Assert.Null(estado.Persona);

        // Como PedirLoteAsync: sem estilo, escolhe o primeiro da lista e pede de novo.
        var erro = await Assert.ThrowsAsync<ErroDoServidorException>(() => api.HeimdallGerarAsync("", 3));
        // Without a chosen style, generation fails with a message that mentions estilo.
        Assert.Contains("estilo", erro.Message, StringComparison.OrdinalIgnoreCase);
        await api.HeimdallEscolherEstiloAsync(estado.Estilos[0].Id);
        var lote = await api.HeimdallGerarAsync("", 3);
        Assert.Equal(3, lote.Pendentes.Count);

        // Approval can replace the text, and the replaced text is what becomes a phrase.
        var aprovacao = await api.HeimdallAprovarAsync(lote.Pendentes[0].Id, lote.Pendentes[0].Texto + " (editada)");
        await api.HeimdallRecusarAsync(lote.Pendentes[1].Id, "repetitiva");

        Assert.True(aprovacao.Ok);
        Assert.Equal([lote.Pendentes[0].Texto + " (editada)"], (await api.MyMessageAsync()).Messages);
        // Approved and refused suggestions both leave the pending list, so only the third remains.
        Assert.Equal([lote.Pendentes[2].Id], (await api.HeimdallEstadoAsync()).Pendentes.Select(p => p.Id));
    }

    [Fact]
    public async Task Diagnostico_ApontaOTermo_EDepoisOCanalPronto()
    {
        var conta = await central.ContaLiberadaAsync("diag");
        // An approved account without consent stops at the termo stage.
        Assert.Equal((false, "termo"), await Etapa(conta.Api));

        var pronta = await central.ContaProntaAsync("diagok");
        var d = await pronta.Api.AutomationDiagnosticAsync();

        Assert.Equal((true, "pronto"), await Etapa(pronta.Api));
        Assert.True(d!.Recepcao!.Ok);
        Assert.Equal(pronta.Nick.ToLowerInvariant(), d.Recepcao.Canal);

        // A null diagnostic gives default, false with a null stage, which fails both comparisons.
        static async Task<(bool, string)> Etapa(ServerApi api) => (await api.AutomationDiagnosticAsync()) is { } x ? (x.Ok, x.Stage) : default;
    }

    [Fact]
    public async Task Extrato_MostraOEnvioEntregue_EOResumo()
    {
        var conta = await central.ContaProntaAsync("extrato");
        var enviado = await conta.Api.SendAutomationAsync();

        var extrato = await conta.Api.MeusEnviosAsync(100);

        var item = Assert.Single(extrato.Itens);
        Assert.True(item.Entregue);
        Assert.Equal((enviado.Slug, enviado.Message), (item.Canal, item.Texto));
        // One delivered send to one channel gives 1 and 1 in the summary.
        Assert.Equal((1, 1), (extrato.Resumo!.Entregues, extrato.Resumo.CanaisAlcancados));
    }

    [Fact]
    public async Task Recebidos_OCanalQueRecebeuVeOComentario()
    {
        // Canal com "0" na frente: o primeiro da rede em ordem, o que recebe o primeiro envio.
        var recebe = await central.ContaLiberadaAsync("recebe");
        var canal = "0" + recebe.Nick.ToLowerInvariant();
        await central.Dono.AdminSetChannelAsync(recebe.Id, canal);
        var envia = await central.ContaProntaAsync("envia");

        var enviado = await envia.Api.SendAutomationAsync();
        var recebidos = await recebe.Api.RecebidosUltimosAsync(20);

        // Confirms the first send went to the 0-prefixed channel, which the received-comment
        // checks depend on.
        Assert.Equal(canal, enviado.Slug);
        var comentario = Assert.Single(recebidos.Itens);
        // The comment is credited to the sender's linked account, not to the nick used to sign in.
        Assert.Equal((envia.Emissora, enviado.Message), (comentario.Nick, comentario.Texto));
        // Hoje counts the deliveries received today by this channel.
        Assert.Equal(1, recebidos.Hoje!.Entregues);
    }
}
