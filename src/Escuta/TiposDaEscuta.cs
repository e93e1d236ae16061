/*
 * Types shared by the listening code: a delegate that opens audio capture with callbacks for each
 * sample chunk and at the end, the capture contract for opening and closing blocks, and enums for
 * phases, events, block outcomes and VAD.
 */
namespace PrileZo.Escuta;

public delegate Task<ICapturaDeAudio> AbrirCapturaAsync(Action<short[]> aoChunk, Action<string> aoFim);

/// <summary>Captura de audio: abre e fecha blocos de fala.</summary>
public interface ICapturaDeAudio
{
    void IniciarBloco();
    Task<short[]> FecharBlocoAsync(bool subir);
    void Parar();
}

public enum FaseDaEscuta
{
    Parada,
    Calibrando,
    Ouvindo,
    Gravando,
    Pausada,
    ErroDeMicrofone,
}

public enum TipoDeEvento
{
    Estado,
    Calibrado,
    Nivel,
    Bloco,
    Enviando,
    Desfecho,
    Erro,
}

public enum DesfechoDoBloco
{
    Aproveitada,
    Descartada,
    Cota,
    PortaFechada,
    SemAcesso,
    GrandeDemais,
    BlocoRecusado,
    FalhaDaTranscricao,
    Erro,
}

public enum FaseVad
{
    Silencio,
    Gravando,
}

public enum MotivoVad
{
    Nenhum,
    ComecouFala,
    Silencio,
    TempoMaximo,
    /// <summary>
    /// Vad.DecidirEstado picks this when a closing block holds under 1,500 ms of speech.
    /// </summary>
    DescartadoCurto,
}
