/*
 * Runs a microphone listening session: it opens an audio capture through the injected delegate,
 * receives 16 kHz sample chunks in ReceberChunk, calibrates a loudness threshold and uses Vad to
 * decide when a speech block starts and ends. Finished blocks are closed on the capture and queued
 * for upload one at a time through the chained _fila task. Each server outcome can pause the
 * session for a while or turn it off. Mutable state is guarded by _tranca, time is measured in
 * milliseconds of audio received rather than wall-clock time, and state changes and measurements
 * are reported as EventoDeEscuta values through the emitir callback.
 */
using PrileZo.Services;

namespace PrileZo.Escuta;

/// <summary>
/// One event type for every kind of notification; which properties are filled depends on Tipo, and
/// the rest keep their defaults.
/// </summary>
public sealed class EventoDeEscuta
{
    public required TipoDeEvento Tipo { get; init; }
    public FaseDaEscuta Fase { get; init; }
    public double Limiar { get; init; }
    public double Rms { get; init; }
    public bool Falando { get; init; }
    public bool Subiu { get; init; }
    public MotivoVad Motivo { get; init; }
    public double FalaMs { get; init; }
    public string Mensagem { get; init; } = "";
    public int EmVoo { get; init; }
    public ResultadoDoEnvio? Resultado { get; init; }
    public int EsperarSegundos { get; init; }
}

/// <summary>
/// TraduzirErroDeMicrofone shows its message to the user unchanged.
/// </summary>
public sealed class ErroDeMicrofoneException : Exception
{
    public ErroDeMicrofoneException(string mensagem, Exception? causa = null) : base(mensagem, causa) { }
}

public sealed class SessaoDeEscuta
{
    /// <summary>
    /// Pause length, in seconds of received audio, when the server reports the listening door
    /// closed.
    /// </summary>
    public const int SegundosDaPortaFechada = 60;
    /// <summary>
    /// Pause length used for a quota response that brings no positive wait.
    /// </summary>
    public const int SegundosDeCotaSemNumero = 60;

    private readonly AbrirCapturaAsync _abrirCaptura;
    private readonly Func<short[], Task<ResultadoDoEnvio>> _enviar;
    private readonly Action<EventoDeEscuta> _emitir;

    /// <summary>
    /// Guards the mutable fields below; MudarFase and Retomar expect the caller to hold it.
    /// </summary>
    private readonly object _tranca = new();

    private ICapturaDeAudio? _captura;
    private bool _ligada;
    private FaseDaEscuta _fase;

    /// <summary>
    /// Recent chunk RMS values that Vad.CalibrarComFala uses; its length is capped at
    /// _janelaMaxima, oldest first out.
    /// </summary>
    private readonly List<double> _janelaRms = new();
    private int _janelaMaxima = 1;
    /// <summary>
    /// Null until the first calibration; while null, no speech detection runs.
    /// </summary>
    private double? _limiar;
    private double _proximoRecalculoMs;
    private EstadoVad _estadoVad = Vad.CriarEstadoInicial();

    /// <summary>
    /// Samples received since the session turned on; _agoraMs is derived from it at 16,000 samples
    /// per second.
    /// </summary>
    private long _amostrasProcessadas;
    private double _agoraMs;

    /// <summary>
    /// Audio-time deadline for a pause ordered by the server; null for an owner pause or a pause
    /// with no deadline.
    /// </summary>
    private double? _pausadaAteMs;
    private bool _pausaDoDono;

    /// <summary>
    /// Tail of the upload chain; each new block is appended after it, so uploads run one after
    /// another in arrival order.
    /// </summary>
    private Task _fila = Task.CompletedTask;
    /// <summary>
    /// Blocks queued or being uploaded.
    /// </summary>
    private int _emVoo;
    /// <summary>
    /// Pending open attempt; DesligarAsync clears it, which tells the attempt it was abandoned.
    /// </summary>
    private TaskCompletionSource<bool>? _abrindo;

    public SessaoDeEscuta(AbrirCapturaAsync abrirCaptura, Func<short[], Task<ResultadoDoEnvio>> enviar, Action<EventoDeEscuta> emitir)
    {
        _abrirCaptura = abrirCaptura;
        _enviar = enviar;
        _emitir = emitir;
    }

    public FaseDaEscuta Fase
    {
        get { lock (_tranca) return _fase; }
    }

    public int EmVoo
    {
        get { lock (_tranca) return _emVoo; }
    }

    /// <summary>
    /// Returns true at once when already on, and shares the pending task when an open is in
    /// progress. Otherwise it resets calibration, time and pause state so each session calibrates
    /// from scratch, then opens the microphone outside the lock.
    /// </summary>
    public Task<bool> LigarAsync()
    {
        TaskCompletionSource<bool> aviso;

        lock (_tranca)
        {
            if (_ligada)
            {
                return Task.FromResult(true);
            }

            if (_abrindo is not null)
            {
                return _abrindo.Task;
            }

            _limiar = null;
            _janelaRms.Clear();
            _proximoRecalculoMs = 0;
            _estadoVad = Vad.CriarEstadoInicial();
            _amostrasProcessadas = 0;
            _agoraMs = 0;
            _pausadaAteMs = null;
            _pausaDoDono = false;

            // Continuations run asynchronously, so callers awaiting the shared task do not run
            // inside TrySetResult.
            aviso = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _abrindo = aviso;
        }

        return AbrirMicrofoneAsync(aviso);
    }

    /// <summary>
    /// After the await, the session adopts the capture only if _abrindo still holds this attempt;
    /// if DesligarAsync ran meanwhile, the fresh capture is stopped and callers receive false. A
    /// failed open reports the translated error only for the current attempt.
    /// </summary>
    private async Task<bool> AbrirMicrofoneAsync(TaskCompletionSource<bool> aviso)
    {
        ICapturaDeAudio captura;

        try
        {
            captura = await _abrirCaptura(ReceberChunk, AoFimDaCaptura);
        }
        catch (Exception erro)
        {
            var texto = TraduzirErroDeMicrofone(erro);

            lock (_tranca)
            {
                if (ReferenceEquals(_abrindo, aviso))
                {
                    _abrindo = null;
                    _captura = null;
                    _ligada = false;
                    Emitir(new EventoDeEscuta { Tipo = TipoDeEvento.Erro, Mensagem = texto });
                    MudarFase(FaseDaEscuta.ErroDeMicrofone, texto);
                }
            }

            aviso.TrySetResult(false);

            return false;
        }

        bool desligadoEnquantoAbria;

        lock (_tranca)
        {
            desligadoEnquantoAbria = !ReferenceEquals(_abrindo, aviso);

            if (!desligadoEnquantoAbria)
            {
                _abrindo = null;
                _captura = captura;
                _ligada = true;
                MudarFase(FaseDaEscuta.Calibrando);
            }
        }

        if (desligadoEnquantoAbria)
        {
            try { captura.Parar(); } catch { }
        }

        aviso.TrySetResult(!desligadoEnquantoAbria);

        return !desligadoEnquantoAbria;
    }

    /// <summary>
    /// Takes the capture out under the lock, then closes its open block without uploading and stops
    /// it outside the lock, ignoring failures there. The threshold is kept until the next
    /// LigarAsync resets it, and blocks still queued are dropped by SubirBlocoAsync once it sees
    /// the session off.
    /// </summary>
    public async Task DesligarAsync()
    {
        ICapturaDeAudio? cap;

        lock (_tranca)
        {
            cap = _captura;
            _captura = null;
            _ligada = false;
            _abrindo = null;
            _estadoVad = Vad.CriarEstadoInicial();
            _pausadaAteMs = null;
            _pausaDoDono = false;
        }

        if (cap is not null)
        {
            try { await cap.FecharBlocoAsync(subir: false); } catch { }
            try { cap.Parar(); } catch { }
        }

        lock (_tranca)
        {
            // A session turned on again while the block was closing keeps its own phase.
            if (!_ligada)
                MudarFase(FaseDaEscuta.Parada);
        }
    }

    /// <summary>
    /// An owner pause has no deadline; only Voltar or a fresh LigarAsync ends it.
    /// </summary>
    public void Pausar(string? mensagem)
    {
        PausarInterno(mensagem, 0, doDono: true);
    }

    private void PausarPorOrdemDaCentral(string? mensagem, int segundos)
    {
        PausarInterno(mensagem, segundos, doDono: false);
    }

    /// <summary>
    /// Ignored when off. A server pause never replaces an owner pause, while an owner pause
    /// replaces a server one. Example: a 60 s server pause at _agoraMs 12,000 lasts until audio
    /// time reaches 72,000, which advances only while chunks keep arriving. A block being recorded
    /// is discarded without upload.
    /// </summary>
    private void PausarInterno(string? mensagem, int segundos, bool doDono)
    {
        ICapturaDeAudio? captura = null;

        lock (_tranca)
        {
            if (!_ligada)
            {
                return;
            }

            if (_pausaDoDono && !doDono)
            {
                return;
            }

            var estavaGravando = _fase == FaseDaEscuta.Gravando;
            if (estavaGravando)
            {
                captura = _captura;
            }

            _estadoVad = Vad.CriarEstadoInicial();

            _pausaDoDono = doDono;
            _pausadaAteMs = doDono || segundos <= 0 ? null : _agoraMs + segundos * 1000.0;

            MudarFase(FaseDaEscuta.Pausada, mensagem!, doDono ? 0 : segundos);
        }

        if (captura is not null)
        {
            // Discarded outside the lock without waiting; errors closing the block are ignored.
            _ = DescartarBlocoAsync(captura);
        }
    }

    /// <summary>
    /// Ends either kind of pause, returning to Ouvindo or, with no threshold yet, to Calibrando.
    /// </summary>
    public void Voltar()
    {
        lock (_tranca)
        {
            if (!_ligada || _fase != FaseDaEscuta.Pausada)
            {
                return;
            }

            Retomar();
        }
    }

    private static async Task DescartarBlocoAsync(ICapturaDeAudio cap)
    {
        try { await cap.FecharBlocoAsync(subir: false); } catch { }
    }

    /// <summary>
    /// Runs for each capture chunk. Time advances by the chunk's length, so 320 samples add 20 ms.
    /// The RMS window length is MsJanelaRuido divided by the chunk duration, rounded and at least
    /// 1, so the window spans about the same time whatever the chunk size. Nothing else happens
    /// until MsCalibracao of audio has passed.
    /// </summary>
    private void ReceberChunk(short[] amostras)
    {
        ICapturaDeAudio? cap;

        lock (_tranca)
        {
            if (!_ligada || _captura is null || amostras.Length == 0)
            {
                return;
            }

            cap = _captura;

            var rms = Vad.CalcularRms(amostras);

            _amostrasProcessadas += amostras.Length;
            _agoraMs = _amostrasProcessadas / 16000.0 * 1000.0;

            var duracaoMs = amostras.Length / 16000.0 * 1000.0;
            _janelaMaxima = Math.Max(1, (int)Math.Round(Vad.MsJanelaRuido / duracaoMs));

            _janelaRms.Add(rms);
            while (_janelaRms.Count > _janelaMaxima)
            {
                _janelaRms.RemoveAt(0);
            }

            if (_agoraMs < Vad.MsCalibracao)
            {
                return;
            }

            // The threshold is recalculated every MsEntreRecalculos but not replaced while a block
            // is being recorded; the next slot is still pushed one interval ahead, so a skipped
            // recalculation waits for the following slot.
            if (_agoraMs >= _proximoRecalculoMs)
            {
                _proximoRecalculoMs = _agoraMs + Vad.MsEntreRecalculos;

                var novoLimiar = Vad.CalibrarComFala(_janelaRms);

                var primeiraVez = _limiar is null;
                var durante = _fase == FaseDaEscuta.Gravando;

                if (primeiraVez || !durante)
                {
                    _limiar = novoLimiar;
                    Emitir(new EventoDeEscuta { Tipo = TipoDeEvento.Calibrado, Limiar = novoLimiar });

                    // Leaves Calibrando only on the first threshold, and only if the session is
                    // not paused.
                    if (primeiraVez && _fase == FaseDaEscuta.Calibrando)
                    {
                        MudarFase(FaseDaEscuta.Ouvindo);
                    }
                }
            }

            // The RMS window and recalculation keep running during a pause. A server pause with a
            // deadline resumes here once audio time reaches it, and the same chunk then goes
            // through speech detection.
            if (_fase == FaseDaEscuta.Pausada)
            {
                if (_pausaDoDono || _pausadaAteMs is not { } pausaAte || _agoraMs < pausaAte)
                {
                    return;
                }

                Retomar();
            }

            if (_limiar is not { } limiar)
            {
                return;
            }

            var faseAntes = _fase;
            var decisao = Vad.DecidirEstado(_estadoVad, rms, limiar, _agoraMs);
            _estadoVad = decisao.Estado;

            Emitir(new EventoDeEscuta
            {
                Tipo = TipoDeEvento.Nivel,
                Rms = rms,
                Limiar = limiar,
                Falando = _estadoVad.Fase == FaseVad.Gravando,
            });

            // Entering recording starts a block on the capture.
            if (faseAntes != FaseDaEscuta.Gravando && _estadoVad.Fase == FaseVad.Gravando)
            {
                cap.IniciarBloco();
                MudarFase(FaseDaEscuta.Gravando);
                return;
            }

            // Execution goes past this check only when a recording has just ended.
            if (faseAntes != FaseDaEscuta.Gravando || _estadoVad.Fase == FaseVad.Gravando)
            {
                return;
            }

            // Subiu tells whether Vad chose to upload the block or discard it.
            Emitir(new EventoDeEscuta
            {
                Tipo = TipoDeEvento.Bloco,
                Subiu = decisao.FecharBloco,
                Motivo = decisao.Motivo,
                FalaMs = decisao.FalaMs ?? 0,
            });

            MudarFase(FaseDaEscuta.Ouvindo);

            // Started without awaiting, so the capture callback is not held up by closing or
            // uploading the block.
            _ = FecharEEnviarAsync(cap, decisao.FecharBloco);
        }
    }

    /// <summary>
    /// A failure closing the block loses it and emits an error event. Blocks marked not to upload
    /// or coming back empty stop here; others are counted in _emVoo and appended to _fila.
    /// </summary>
    private async Task FecharEEnviarAsync(ICapturaDeAudio cap, bool subir)
    {
        short[]? bloco;

        try
        {
            bloco = await cap.FecharBlocoAsync(subir);
        }
        catch (Exception erro)
        {
            Emitir(new EventoDeEscuta
            {
                Tipo = TipoDeEvento.Erro,
                Mensagem = "Um bloco de fala foi perdido: " + erro.Message,
            });

            return;
        }

        if (!subir || bloco is null || bloco.Length == 0)
        {
            return;
        }

        lock (_tranca)
        {
            _emVoo += 1;
            Emitir(new EventoDeEscuta { Tipo = TipoDeEvento.Enviando, EmVoo = _emVoo });

            // ContinueWith runs after the previous upload however it ended, and Unwrap makes _fila
            // track the inner upload rather than just its start.
            _fila = _fila.ContinueWith(_ => SubirBlocoAsync(bloco), TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Checks the session state when the block's turn comes, not when it was queued, so blocks
    /// waiting during a pause or after a stop are dropped. An expired session turns the session
    /// off, other errors are only reported, and the finally block decrements the in-flight count in
    /// every case.
    /// </summary>
    private async Task SubirBlocoAsync(short[] bloco)
    {
        try
        {
            lock (_tranca)
            {
                if (!_ligada || _fase == FaseDaEscuta.Pausada)
                {
                    Emitir(new EventoDeEscuta
                    {
                        Tipo = TipoDeEvento.Bloco,
                        Subiu = false,
                        Mensagem = "Um trecho não foi enviado porque a escuta está pausada.",
                    });

                    return;
                }
            }

            var resultado = await _enviar(bloco);

            Emitir(new EventoDeEscuta { Tipo = TipoDeEvento.Desfecho, Resultado = resultado, Mensagem = resultado.Mensagem });

            await ObedecerAsync(resultado);
        }
        catch (SessaoVencidaException vencida)
        {
            Emitir(new EventoDeEscuta { Tipo = TipoDeEvento.Erro, Mensagem = vencida.Message });
            await DesligarAsync();
        }
        catch (Exception erro)
        {
            Emitir(new EventoDeEscuta { Tipo = TipoDeEvento.Erro, Mensagem = erro.Message });
        }
        finally
        {
            lock (_tranca)
            {
                _emVoo -= 1;
                Emitir(new EventoDeEscuta { Tipo = TipoDeEvento.Enviando, EmVoo = _emVoo });
            }
        }
    }

    /// <summary>
    /// Quota and closed-door outcomes pause the session on the server's behalf with 60 s defaults;
    /// no access turns the session off before reporting the error. Other outcomes change nothing.
    /// </summary>
    private async Task ObedecerAsync(ResultadoDoEnvio resultado)
    {
        switch (resultado.Tipo)
        {
            case DesfechoDoBloco.Cota:
                PausarPorOrdemDaCentral(resultado.Mensagem, resultado.EsperarSegundos > 0 ? resultado.EsperarSegundos : SegundosDeCotaSemNumero);
                break;

            case DesfechoDoBloco.PortaFechada:
                PausarPorOrdemDaCentral(resultado.Mensagem, SegundosDaPortaFechada);
                break;

            case DesfechoDoBloco.SemAcesso:
                await DesligarAsync();
                Emitir(new EventoDeEscuta { Tipo = TipoDeEvento.Erro, Mensagem = resultado.Mensagem });
                break;
        }
    }

    /// <summary>
    /// Called by the capture when it ends. Ignored when the session is already off; otherwise the
    /// session is marked off and the capture stopped before the error state is reported.
    /// </summary>
    private void AoFimDaCaptura(string? causa)
    {
        ICapturaDeAudio? cap;

        lock (_tranca)
        {
            if (!_ligada)
            {
                return;
            }

            _ligada = false;
            cap = _captura;
            _captura = null;
        }

        if (cap is not null)
        {
            try { cap.Parar(); } catch { }
        }

        var texto = string.IsNullOrWhiteSpace(causa)
            ? "A captura de áudio parou sem aviso."
            : causa;

        lock (_tranca)
        {
            Emitir(new EventoDeEscuta { Tipo = TipoDeEvento.Erro, Mensagem = texto });
            MudarFase(FaseDaEscuta.ErroDeMicrofone, texto);
        }
    }

    /// <summary>
    /// Caller holds the lock. Resets the detector so the next chunk starts from an idle state.
    /// </summary>
    private void Retomar()
    {
        _pausadaAteMs = null;
        _pausaDoDono = false;
        _estadoVad = Vad.CriarEstadoInicial();
        MudarFase(_limiar is null ? FaseDaEscuta.Calibrando : FaseDaEscuta.Ouvindo);
    }

    /// <summary>
    /// Caller holds the lock; the event is emitted while it is still held.
    /// </summary>
    private void MudarFase(FaseDaEscuta fase, string mensagem = "", int esperarSegundos = 0)
    {
        _fase = fase;
        Emitir(new EventoDeEscuta { Tipo = TipoDeEvento.Estado, Fase = fase, Mensagem = mensagem, EsperarSegundos = esperarSegundos });
    }

    /// <summary>
    /// Exceptions from the listener are swallowed so they cannot break chunk processing or an
    /// upload in progress.
    /// </summary>
    private void Emitir(EventoDeEscuta evento)
    {
        try
        {
            _emitir(evento);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Uses the message of an ErroDeMicrofoneException as is, otherwise matches the HResult against
    /// the named audio error codes; any other error, or null, gets a generic text with its message
    /// or "causa desconhecida".
    /// </summary>
    public static string TraduzirErroDeMicrofone(Exception? erro)
    {
        if (erro is ErroDeMicrofoneException conhecido)
        {
            return conhecido.Message;
        }

        const int accessDenied = unchecked((int)0x80070005);
        const int elementNotFound = unchecked((int)0x80070490);
        const int deviceInvalidated = unchecked((int)0x88890004);
        const int deviceInUse = unchecked((int)0x8889000A);
        const int serviceNotRunning = unchecked((int)0x88890010);

        return erro?.HResult switch
        {
            accessDenied
                => "Permissão do microfone negada. Libere o microfone para o TellaDex em Configurações > Privacidade e ligue de novo.",
            deviceInvalidated
                => "O microfone foi desconectado ou desativado. Conecte um microfone e ligue de novo.",
            deviceInUse
                => "O microfone está em uso por outro programa e não pode ser aberto.",
            serviceNotRunning
                => "O serviço de áudio do Windows não está rodando. Reinicie o computador e ligue de novo.",
            elementNotFound
                => "Nenhum microfone encontrado. Conecte um microfone e ligue de novo.",
            _
                => "Não foi possível abrir o microfone: " + (string.IsNullOrWhiteSpace(erro?.Message) ? "causa desconhecida" : erro.Message),
        };
    }
}
