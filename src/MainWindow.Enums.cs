/*
 * Declares the private enumerations nested in MainWindow for listening state, screen state, slot
 * and listening actions, stop causes, KICK waits, column gestures and message origins. Being
 * private nested types, they are visible only inside MainWindow's partial declarations.
 */
namespace PrileZo;

public partial class MainWindow
{
    /// <summary>O que o botao principal faz quando apertado. Vem do estado, sem texto comparado.</summary>
    private enum AcaoDaEscuta
    {
        /// <summary>
        /// With no explicit values, members count up from zero, so Nenhuma is 0 and is what an
        /// unassigned field of this type holds.
        /// </summary>
        Nenhuma,
        Ligar,
        Pausar,
        Voltar
    }

    private enum AcaoDoSlot
    {
        Nenhuma,
        Pausar,
        Voltar,
        ConectarKick,
        CompletarCadastro,
        VincularEnvio,
        PedirSugestoes,
        VerEAprovar,
        VerEDescartar,
        Aguardar,
        Assinar
    }

    private enum CausaDaParada
    {
        /// <summary>
        /// This enum has no empty member, so a default-initialized CausaDaParada reads as Acervo.
        /// </summary>
        Acervo,
        Termo,
        Emissora,
        Acesso
    }

    private enum EsperaDaKick
    {
        Nenhuma,
        Login,
        Vinculo
    }

    private enum EstadoDaEscuta
    {
        TetoAtingido,
        SemMicrofone,
        TermoDeOutraVersao,
        SemTermo,
        ForaDoAr,
        ErroDeMicrofone,
        CentralRecusou,
        Escutando,
        Calibrando,
        Pausada,
        Desligada
    }

    private enum EstadoDaTela
    {
        /// <summary>
        /// Bloqueada is 0, so an EstadoDaTela left unset reads as Bloqueada rather than Carregando.
        /// </summary>
        Bloqueada,
        SemInternet,
        CentralForaDoAr,
        EsperandoKick,
        Desconectado,
        AssinaturaVencida,
        CadastroPendente,
        AguardandoLiberacao,
        CanalNaoConfirmado,
        ContaDeEnvioCaiu,
        SemContaDeEnvio,
        HeimdallEscrevendo,
        SugestoesNovas,
        AcervoVazio,
        AcervoIncompleto,
        ParadoPelaCentral,
        SemTermo,
        Ligada,
        Pausado,
        Pronto,
        Carregando,
        ForaDoAr,
        ComentarioRecebido,
        Recebendo
    }

    private enum GestoDaColuna
    {
        Nenhum,
        Slot,
        LigarEscuta,
        DesligarEscuta,
        LerEAutorizar
    }

    private enum OrigemDoRecado
    {
        Pedido,
        Decisao
    }
}
