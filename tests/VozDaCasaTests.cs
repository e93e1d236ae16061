/*
 * Checks how VozDaCasa turns central codes, reasons and messages into the text the app shows. A
 * known code always picks a fixed sentence. Otherwise the central's own text is trimmed and passed
 * on, and internal-error text is dropped.
 */
using PrileZo.Services;

namespace PrileZo.Tests;

public class VozDaCasaTests
{
    /// <summary>
    /// Fixed sentences expected from FrasePorTexto when a code or text is recognised.
    /// </summary>
    private const string Acervo = "Seu acervo não tem frases prontas que cheguem para este envio.";
    private const string Kick = "Conta de envio precisa autenticar de novo.";

    /// <summary>
    /// The code acervo_insuficiente wins over any text. Without a code, text about missing required
    /// phrases or an expired Kick access is recognised. An unrelated code passes the text through,
    /// and "erro interno" text becomes empty.
    /// </summary>
    [Theory]
    [InlineData("qualquer coisa", "acervo_insuficiente", Acervo)]
    [InlineData("Faltam frases obrigatorias VALIDAS.", null, Acervo)]
    [InlineData("O acesso à Kick expirou.", null, Kick)]
    [InlineData("O acesso à Kick expirou.", "outro_codigo", "O acesso à Kick expirou.")]
    [InlineData("  Sem acesso. Fala com o ADM. ", "sem_acesso", "Sem acesso. Fala com o ADM.")]
    [InlineData(" erro interno. ", null, "")]
    [InlineData("   ", null, "")]
    public void FrasePorTexto_CodigoVenceTextoQueInstruiPassaOResto(string? texto, string? codigo, string esperado)
        => Assert.Equal(esperado, VozDaCasa.FrasePorTexto(texto, codigo));

    /// <summary>
    /// A known code builds a sentence using the channel with spaces and slashes trimmed. An unknown
    /// code passes the central's phrase trimmed. An empty code with internal-error text gives
    /// empty.
    /// </summary>
    [Theory]
    [InlineData("canal_nao_encontrado", "ignorada", " /fulana/ ", "A Kick não encontrou @fulana. Clica em CONECTAR KICK e confirma o seu canal.")]
    [InlineData("sem_conferencia", "", "", "Ainda não deu pra conferir o seu canal na Kick. Confiro de novo sozinho.")]
    [InlineData("novo_codigo", " Chegando normal. ", "x", "Chegando normal.")]
    [InlineData("", "Erro interno.", "x", "")]
    public void Frase_CodigoConhecidoComCanalSenaoAFraseDaCentral(string codigo, string frase, string canal, string esperado)
        => Assert.Equal(esperado, VozDaCasa.Frase(codigo, frase, canal));

    /// <summary>
    /// A known reason has its own short form. Otherwise the first sentence of the message is kept,
    /// ending at "." or "!" but not at the decimal point in "2.5". Its first letter is lowered
    /// unless the word is all capitals, as with KICK.
    /// </summary>
    [Theory]
    [InlineData("MENSAGEM_RECUSADA", "ignorada", "a central recusou uma frase")]
    [InlineData("", "Canal fora do ar. Pulei este ciclo.", "canal fora do ar")]
    [InlineData("outro", "KICK parou de responder! Tento já.", "KICK parou de responder")]
    [InlineData(null, "Espera 2.5 vezes o normal", "espera 2.5 vezes o normal")]
    [InlineData("", "Erro interno.", "")]
    public void Curto_MotivoConhecidoSenaoPrimeiraFraseDoServidor(string? reason, string? message, string esperado)
        => Assert.Equal(esperado, VozDaCasa.Curto(reason, message));

    /// <summary>
    /// The known step scope gets its own wording, an unknown step is quoted by name, and a blank
    /// step says none was given.
    /// </summary>
    [Theory]
    [InlineData("scope", "a conta de envio não deu todas as permissões")]
    [InlineData("channel", "a etapa \"channel\" não passou")]
    [InlineData(" ", "a central não disse em que etapa")]
    public void Etapa_ConhecidaOuNomeadaComoVeio(string etapa, string esperado)
        => Assert.Equal(esperado, VozDaCasa.Etapa(etapa));
}
