/*
 * Captures 16 kHz mono 16-bit PCM from a Windows microphone through the winmm waveIn API and
 * passes each chunk on, keeping a short pre-buffer of recent audio and, when asked, a growing
 * block of speech. CapturaDoMicrofone opens the device and queues eight driver buffers that signal
 * an AutoResetEvent. A background thread takes back each filled buffer, queues it again and feeds
 * its samples to NucleoDaCaptura. NucleoDaCaptura, under its own lock, appends samples to the open
 * block, always writes them into its ring, and counts consecutive all-zero samples so it can warn
 * once about a muted device. Callers open with AbrirAsync, bracket speech with IniciarBloco and
 * FecharBlocoAsync, and end with Parar or Dispose, which frees native memory only once the reading
 * thread has stopped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PrileZo.Escuta
{
    // Um microfone das entradas de áudio. Indice = -1 é o "Padrão do Windows".
    public sealed class MicrofoneDoSistema
    {
        /// <summary>
        /// For a value of 0 or more this is the waveIn device number; Abrir replaces any negative
        /// value with WAVE_MAPPER.
        /// </summary>
        public required int Indice { get; init; }
        public required string Nome { get; init; }
        /// <summary>
        /// Any negative index counts as the default, not only -1.
        /// </summary>
        public bool EhOPadraoDoWindows => Indice < 0;
        public override string ToString() => Nome;
    }

    // Os pedaços da escuta que não dependem do Windows, para serem testados na mão.
    public sealed class NucleoDaCaptura
    {
        // Áudio entrega 1024 amostras por chunk, 64 ms, ~15 chunks por segundo.
        public const int AmostrasPorChunk = 1024;
        // Teto do bloco atual em amostras, 40 s de fala corrida, ≈1,25 MB.
        public const int TetoDoBlocoEmAmostras = 640000;
        // Tempo de silêncio ABSOLUTO (todas as amostras a zero) até desistir do microfone.
        public const int SegundosDeSilencioAbsolutoParaDesistir = 10;
        // Pré-buffer padrão: 300 ms a 16 kHz.
        public static readonly int AmostrasDoPreBuffer = 4800;

        /// <summary>
        /// Called outside the lock with every non-empty chunk, so a slow handler does not block
        /// IniciarBloco or FecharBloco on other threads.
        /// </summary>
        private readonly Action<short[]> _aoChunk;
        /// <summary>
        /// Receives the mute warning; CapturaDoMicrofone passes its AvisarFim here, so this warning
        /// and a device failure share one once-only notice.
        /// </summary>
        private readonly Action<string> _aoFim;
        /// <summary>
        /// Guards the ring, the block and the silence counters, because Entregar runs on the
        /// capture thread while IniciarBloco, FecharBloco and Gravando come from callers.
        /// </summary>
        private readonly object _tranca = new();
        /// <summary>
        /// Circular buffer of the most recent samples; a length of 0 turns the pre-buffer off.
        /// </summary>
        private readonly short[] _anel;
        private readonly int _capacidadeDoAnel;
        private int _escrita;            // próxima posição do anel a preencher
        private int _guardadas;          // quantas amostras válidas o anel tem
        private List<short>? _bloco;     // nulo, fora de uma fala; lista, gravando
        /// <summary>
        /// Reset to 0 by any chunk that has a single non-zero sample, so only unbroken digital
        /// silence adds up.
        /// </summary>
        private long _amostrasMudas;     // consecutivas, total absoluto
        /// <summary>
        /// Never cleared, so the mute warning is raised at most once for each instance.
        /// </summary>
        private bool _avisouMudo;

        public NucleoDaCaptura(
            Action<short[]> aoChunk,
            Action<string> aoFim,
            int? amostrasDePreBuffer = null)
        {
            _aoChunk = aoChunk;
            _aoFim = aoFim;
            // Null uses the 4800-sample default, and a negative request is clamped to 0, which
            // leaves the ring empty and blocks start without any lead-in.
            _capacidadeDoAnel = Math.Max(0, amostrasDePreBuffer ?? AmostrasDoPreBuffer);
            _anel = new short[_capacidadeDoAnel];
        }

        /// <summary>
        /// True between IniciarBloco and the next FecharBloco.
        /// </summary>
        public bool Gravando { get { lock (_tranca) return _bloco != null; } }

        // Dispara quando o bloco passou do teto, depois da última cópia ao bloco.
        public bool UltimoBlocoCortado { get; private set; }

        // O vigia chama a cada chunk que o driver entregou, com silêncio ou sem.
        public void Entregar(short[] amostras)
        {
            // An empty chunk returns before any other step: the ring does not advance, the silence
            // count is kept and _aoChunk is not called.
            if (amostras.Length == 0) return;
            string? avisoDeMudo = null;
            lock (_tranca)
            {
                // A chunk that would push the block past the cap is dropped whole, and
                // UltimoBlocoCortado stays true until the next IniciarBloco. Example: at 639,500
                // samples, a 1024-sample chunk gives 640,524 > 640,000, so it is skipped.
                if (_bloco != null)
                {
                    // Copia ao bloco; nunca fatia o chunk.
                    if (_bloco.Count + amostras.Length <= TetoDoBlocoEmAmostras)
                        _bloco.AddRange(amostras);
                    else
                        UltimoBlocoCortado = true;
                }
                // O anel sempre anda, a fala e o pré-buffer dependem dele para não perder o início.
                GuardarNoAnel(amostras);

                // Only exact zeros count; low-level noise resets the counter even when nothing
                // audible is there.
                if (TudoZerado(amostras))
                {
                    _amostrasMudas += amostras.Length;
                }
                else
                {
                    _amostrasMudas = 0;
                }

                // The threshold is 10 × 16000 = 160,000 samples. With 1024-sample chunks, 156
                // chunks give 159,744 and the 157th reaches 160,768, so the warning comes after
                // about 10.05 s.
                if (!_avisouMudo && _amostrasMudas
                    >= SegundosDeSilencioAbsolutoParaDesistir * 16000)
                {
                    _avisouMudo = true;
                    avisoDeMudo = "O microfone está entregando silêncio absoluto. Ele pode estar mudo, "
                        + "ou o Windows pode ter bloqueado o microfone para o Asgard Chat em "
                        + "Configurações > Privacidade. Ajuste e ligue de novo.";
                }
            }
            // The chunk handler runs first and the warning follows, both after the lock is
            // released, so a handler that calls back into this class cannot deadlock.
            _aoChunk(amostras);
            if (avisoDeMudo != null)
                _aoFim(avisoDeMudo);
        }

        public void IniciarBloco()
        {
            lock (_tranca)
            {
                // Initial capacity of 80,000 samples is 5 s at 16 kHz; the list grows beyond that
                // up to the cap.
                var bloco = new List<short>(80000);
                // O anel, em ordem cronológica, é o recuo de 300 ms antes da fala.
                if (_capacidadeDoAnel > 0 && _guardadas > 0)
                {
                    // Index of the oldest stored sample. The second modulo is needed because C# %
                    // keeps the sign of the dividend. Example: capacity 4800, _escrita 100,
                    // _guardadas 4800 → (100 − 4800) % 4800 = −4700, + 4800 = 100, % 4800 = 100.
                    var inicio = ((_escrita - _guardadas) % _capacidadeDoAnel + _capacidadeDoAnel)
                        % _capacidadeDoAnel;
                    for (var i = 0; i < _guardadas; i++)
                        bloco.Add(_anel[(inicio + i) % _capacidadeDoAnel]);
                }
                // Replaces any block that is already open, so its samples are dropped without
                // notice.
                UltimoBlocoCortado = false;
                _bloco = bloco;
            }
        }

        // Devolve o bloco fechado para o manda-fora, ou nulo se era fora de bloco, vazio ou sem subir.
        public short[]? FecharBloco(bool subir)
        {
            lock (_tranca)
            {
                // The block is always cleared, so FecharBloco(false) ends the speech and throws
                // its samples away.
                var bloco = _bloco;
                _bloco = null;
                if (!subir || bloco == null || bloco.Count == 0) return null;
                // Returns a new array, so later writes to the list cannot reach the caller.
                return bloco.ToArray();
            }
        }

        /// <summary>
        /// Runs only from Entregar while the lock is held.
        /// </summary>
        private void GuardarNoAnel(short[] amostras)
        {
            if (_capacidadeDoAnel == 0) return;
            // Se o chunk for maior que o anel, só as últimas amostras cabem.
            var aPartir = Math.Max(0, amostras.Length - _capacidadeDoAnel);
            for (var i = aPartir; i < amostras.Length; i++)
            {
                _anel[_escrita] = amostras[i];
                _escrita = (_escrita + 1) % _capacidadeDoAnel;
                // Stops counting at the capacity; after that each write overwrites the oldest
                // sample.
                if (_guardadas < _capacidadeDoAnel) _guardadas++;
            }
        }

        /// <summary>
        /// Returns true for an empty array, but Entregar never passes one.
        /// </summary>
        private static bool TudoZerado(short[] amostras)
        {
            for (var i = 0; i < amostras.Length; i++)
                if (amostras[i] != 0) return false;
            return true;
        }
    }

    // A captura real do microfone pela waveIn.
    public sealed class CapturaDoMicrofone : ICapturaDeAudio, IDisposable
    {
        /// <summary>
        /// Chosen in Abrir for any negative device index.
        /// </summary>
        private const uint WAVE_MAPPER = 0xFFFFFFFF; // o microfone padrão escolhido no Windows
        /// <summary>
        /// Makes the driver signal the event handle given as dwCallback whenever a buffer finishes.
        /// </summary>
        private const uint CALLBACK_EVENT = 0x00050000;
        private const ushort WAVE_FORMAT_PCM = 1;
        /// <summary>
        /// Set by the driver in a header's dwFlags once that buffer has been filled and handed
        /// back.
        /// </summary>
        private const uint WHDR_DONE = 0x00000001;
        /// <summary>
        /// Eight buffers of 1024 samples keep 8 × 64 ms = 512 ms of audio queued with the driver.
        /// </summary>
        private const int BuffersDoDriver = 8;
        /// <summary>
        /// Two bytes per 16-bit sample, so 2048 bytes per buffer.
        /// </summary>
        private const int BytesPorChunk = NucleoDaCaptura.AmostrasPorChunk * 2;
        /// <summary>
        /// Colher ends the capture if no chunk with samples arrives for longer than this.
        /// </summary>
        private const int MsSemAudioParaDesistir = 3000;
        /// <summary>
        /// A bounded wait, so the loop rechecks _parando and the stall timer even when the event
        /// never fires.
        /// </summary>
        private const int MsDeEsperaDoEvento = 200;
        // Códigos de retorno do MMSYSTEM.
        private const uint MMSYSERR_NOERROR = 0;
        private const uint MMSYSERR_BADDEVICEID = 2;
        private const uint MMSYSERR_NOTENABLED = 3;
        private const uint MMSYSERR_ALLOCATED = 4;
        private const uint MMSYSERR_NODRIVER = 6;
        private const uint MMSYSERR_NOMEM = 7;
        private const uint MMSYSERR_NOTSUPPORTED = 8;
        private const uint WAVERR_BADFORMAT = 32;

        /// <summary>
        /// Field order matches the native format structure because the layout is sequential and
        /// passed by ref to waveInOpen.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;
        }

        /// <summary>
        /// Kept in unmanaged memory that the driver writes to; Colher reads a fresh copy with
        /// PtrToStructure on every check to see dwFlags and dwBytesRecorded.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public nint lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public nint dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public nint lpNext;
            public nint reserved;
        }

        /// <summary>
        /// szPname is marshalled as a fixed 32-character UTF-16 field, matching the wide-character
        /// caps structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WAVEINCAPSW
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
        }

        [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
        /// <summary>
        /// The W entry point with ExactSpelling keeps the Unicode struct layout in step with the
        /// function that fills it.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint waveInGetDevCaps(nint uDeviceID, ref WAVEINCAPSW pwic, uint cbwic);
        [DllImport("winmm.dll")]
        private static extern uint waveInOpen(out nint phwi, uint uDeviceID, ref WAVEFORMATEX pwfx,
            nint dwCallback, nint dwCallbackInstance, uint fdwOpen);
        [DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(nint hwi, nint pwh, uint cbwh);
        [DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(nint hwi, nint pwh, uint cbwh);
        [DllImport("winmm.dll")] private static extern uint waveInAddBuffer(nint hwi, nint pwh, uint cbwh);
        [DllImport("winmm.dll")] private static extern uint waveInStart(nint hwi);
        [DllImport("winmm.dll")] private static extern uint waveInStop(nint hwi);
        [DllImport("winmm.dll")] private static extern uint waveInReset(nint hwi);
        [DllImport("winmm.dll")] private static extern uint waveInClose(nint hwi);
        [DllImport("winmm.dll", EntryPoint = "waveInGetErrorTextW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern uint waveInGetErrorText(uint mmrError, StringBuilder pszText, uint cchText);

        /// <summary>
        /// Created with AvisarFim as its end callback, so the mute warning goes through the same
        /// once-only gate.
        /// </summary>
        private readonly NucleoDaCaptura _nucleo;
        private readonly Action<string> _aoFim;
        /// <summary>
        /// Zero when no device is open; Parar skips the device teardown in that case.
        /// </summary>
        private nint _dispositivo;
        /// <summary>
        /// One block of 8 × 2048 bytes; buffer i starts at i × 2048.
        /// </summary>
        private nint _memoriaDosDados;
        /// <summary>
        /// Eight WAVEHDR structures side by side, zeroed in Abrir before use.
        /// </summary>
        private nint _memoriaDosCabecalhos;
        private AutoResetEvent? _evento;
        private Thread? _trabalhador;
        /// <summary>
        /// Set by Parar without the lock and read by the capture thread, hence volatile.
        /// </summary>
        private volatile bool _parando;
        private readonly object _tranca = new();
        /// <summary>
        /// Read and written under _tranca so that Parar does its work only once.
        /// </summary>
        private bool _liberado;
        /// <summary>
        /// 0 until the first end notice; set to 1 through Interlocked.Exchange.
        /// </summary>
        private int _jaAvisouFim;
        /// <summary>
        /// Number of headers whose prepare call succeeded; Parar unprepares exactly that many, even
        /// after a partial open.
        /// </summary>
        private volatile int _cabecalhosPreparados;

        /// <summary>
        /// Reached only through AbrirAsync, which runs Abrir and cleans up on failure.
        /// </summary>
        private CapturaDoMicrofone(Action<short[]> aoChunk, Action<string> aoFim)
        {
            _aoFim = aoFim;
            _nucleo = new NucleoDaCaptura(aoChunk, AvisarFim);
        }

        // Lista o Padrão do Windows (-1) e as entradas de áudio; vazia se não houver nenhuma.
        public static IReadOnlyList<MicrofoneDoSistema> Listar()
        {
            var lista = new List<MicrofoneDoSistema>();
            var n = waveInGetNumDevs();
            // With no devices the list is empty, so the default entry is left out as well.
            if (n == 0) return lista;
            lista.Add(new MicrofoneDoSistema { Indice = -1, Nome = "Padrão do Windows" });
            var tamanho = Marshal.SizeOf<WAVEINCAPSW>();
            for (uint i = 0; i < n; i++)
            {
                var caps = new WAVEINCAPSW();
                // A device whose caps query fails is skipped, while the others keep their own
                // waveIn numbers, so indices in the list can have gaps.
                if (waveInGetDevCaps((nint)i, ref caps, (uint)tamanho) != MMSYSERR_NOERROR) continue;
                var nome = (caps.szPname ?? string.Empty).Trim();
                lista.Add(new MicrofoneDoSistema
                {
                    Indice = (int)i,
                    Nome = nome.Length == 0 ? "Microfone " + (i + 1) : nome,
                });
            }
            return lista;
        }

        // Abre o microfone e sobe os oito cabeçalhos ao driver, aberto é escutando.
        public static Task<ICapturaDeAudio> AbrirAsync(int indiceDoDispositivo, Action<short[]> aoChunk,
            Action<string> aoFim)
        {
            var captura = new CapturaDoMicrofone(aoChunk, aoFim);
            // Opening is synchronous. On any exception Parar releases whatever was set up, and the
            // original exception is rethrown.
            try { captura.Abrir(indiceDoDispositivo); }
            catch { captura.Parar(); throw; }
            // The task is already completed when returned.
            return Task.FromResult<ICapturaDeAudio>(captura);
        }

        // O jeito como a tela passa isto para as OPÇÕES, sem conhecer o Windows.
        public static AbrirCapturaAsync Fabricar(int indiceDoDispositivo = -1)
            => (aoChunk, aoFim) => AbrirAsync(indiceDoDispositivo, aoChunk, aoFim);

        public void IniciarBloco() => _nucleo.IniciarBloco();
        /// <summary>
        /// Completes synchronously with the result of FecharBloco.
        /// </summary>
        public Task<short[]?> FecharBlocoAsync(bool subir) => Task.FromResult(_nucleo.FecharBloco(subir));

        /// <summary>
        /// Idempotent: only the first call tears down. Handlers of aoChunk and aoFim run on the
        /// capture thread, so they may call this from there.
        /// </summary>
        public void Parar()
        {
            Thread? trabalhador;
            lock (_tranca)
            {
                if (_liberado) return;
                _liberado = true;
                trabalhador = _trabalhador;
                _trabalhador = null;
            }
            // Setting the event wakes the thread at once instead of after its 200 ms wait.
            _parando = true;
            try { _evento?.Set(); } catch { }
            // Espera a colheita parar antes de liberar a memória.
            var parouAColheita = true;
            // Joining the current thread would deadlock, so when Parar runs on the capture thread
            // it skips the wait.
            if (trabalhador != null && !ReferenceEquals(trabalhador, Thread.CurrentThread))
            {
                // Waits up to 1.5 s; a timeout counts as not stopped.
                try { parouAColheita = trabalhador.Join(1500); } catch { parouAColheita = false; }
            }
            if (_dispositivo != nint.Zero)
            {
                // Stop and then reset hand every queued buffer back, so the headers can be
                // unprepared before the device is closed.
                try { waveInStop(_dispositivo); } catch { }
                try { waveInReset(_dispositivo); } catch { }
                if (_memoriaDosCabecalhos != nint.Zero)
                {
                    var tamanhoDoCabecalho = Marshal.SizeOf<WAVEHDR>();
                    // Unprepares only the headers that were prepared, which matters when Abrir
                    // failed partway through.
                    for (var i = 0; i < _cabecalhosPreparados; i++)
                        try { waveInUnprepareHeader(_dispositivo, nint.Add(_memoriaDosCabecalhos, i * tamanhoDoCabecalho), (uint)tamanhoDoCabecalho); }
                        catch { }
                }
                try { waveInClose(_dispositivo); } catch { }
                _dispositivo = nint.Zero;
            }
            // If the thread did not stop, the native memory and the event are left allocated,
            // because the thread may still read them.
            if (parouAColheita)
            {
                if (_memoriaDosCabecalhos != nint.Zero)
                {
                    Marshal.FreeHGlobal(_memoriaDosCabecalhos);
                    _memoriaDosCabecalhos = nint.Zero;
                }
                if (_memoriaDosDados != nint.Zero)
                {
                    Marshal.FreeHGlobal(_memoriaDosDados);
                    _memoriaDosDados = nint.Zero;
                }
                try { _evento?.Dispose(); } catch { }
                _evento = null;
            }
        }

        public void Dispose() => Parar();

        private void Abrir(int indiceDoDispositivo)
        {
            // 16000 samples × 1 channel × 2 bytes = 32,000 bytes per second, with a block align of
            // 2 bytes per frame.
            var formato = new WAVEFORMATEX
            {
                wFormatTag = WAVE_FORMAT_PCM,
                nChannels = 1,
                nSamplesPerSec = 16000,
                nAvgBytesPerSec = 32000,
                nBlockAlign = 2,
                wBitsPerSample = 16,
                cbSize = 0,
            };
            _evento = new AutoResetEvent(false);
            var deviceId = indiceDoDispositivo < 0 ? WAVE_MAPPER : (uint)indiceDoDispositivo;
            // Passes the event's raw handle as the callback target, as CALLBACK_EVENT requires.
            var erro = waveInOpen(out _dispositivo, deviceId, ref formato,
                _evento.SafeWaitHandle.DangerousGetHandle(), nint.Zero, CALLBACK_EVENT);
            if (erro != MMSYSERR_NOERROR)
            {
                // Clearing the handle tells Parar there is no device to stop or close.
                _dispositivo = nint.Zero;
                throw new ErroDeMicrofoneException(FraseDoErroDeAbertura(erro));
            }
            var tamanhoDoCabecalho = Marshal.SizeOf<WAVEHDR>();
            _memoriaDosDados = Marshal.AllocHGlobal(BytesPorChunk * BuffersDoDriver);
            _memoriaDosCabecalhos = Marshal.AllocHGlobal(tamanhoDoCabecalho * BuffersDoDriver);
            // Zero-fills every header so dwFlags, dwBytesRecorded and the reserved fields start at
            // 0.
            Marshal.Copy(new byte[tamanhoDoCabecalho * BuffersDoDriver], 0,
                _memoriaDosCabecalhos, tamanhoDoCabecalho * BuffersDoDriver);
            _cabecalhosPreparados = 0;
            for (var i = 0; i < BuffersDoDriver; i++)
            {
                var ponteiro = nint.Add(_memoriaDosCabecalhos, i * tamanhoDoCabecalho);
                // Only the data pointer and length are set; all other fields stay zero.
                var cabecalho = new WAVEHDR
                {
                    lpData = nint.Add(_memoriaDosDados, i * BytesPorChunk),
                    dwBufferLength = BytesPorChunk,
                };
                Marshal.StructureToPtr(cabecalho, ponteiro, false);
                erro = waveInPrepareHeader(_dispositivo, ponteiro, (uint)tamanhoDoCabecalho);
                if (erro != MMSYSERR_NOERROR)
                    throw new ErroDeMicrofoneException(FraseDoErroDeAbertura(erro));
                // Counted after prepare succeeds but before add, so a failing add still leaves
                // this header to be unprepared.
                _cabecalhosPreparados = i + 1;
                erro = waveInAddBuffer(_dispositivo, ponteiro, (uint)tamanhoDoCabecalho);
                if (erro != MMSYSERR_NOERROR)
                    throw new ErroDeMicrofoneException(FraseDoErroDeAbertura(erro));
            }
            // A background thread, so it does not keep the process alive. If waveInStart then
            // fails, AbrirAsync's call to Parar stops it.
            _trabalhador = new Thread(Colher) { IsBackground = true, Name = "asgard-escuta-microfone" };
            _trabalhador.Start();
            erro = waveInStart(_dispositivo);
            if (erro != MMSYSERR_NOERROR)
                throw new ErroDeMicrofoneException(FraseDoErroDeAbertura(erro));
        }

        // A thread de colheita: vigia o evento que o driver acende, sobe o chunk e repõe o buffer.
        private void Colher()
        {
            var tamanhoDoCabecalho = Marshal.SizeOf<WAVEHDR>();
            // Checks buffers round-robin, relying on the driver returning them in the order they
            // were queued.
            var posicao = 0;
            var aUltimaEntrega = Environment.TickCount64;
            while (!_parando)
            {
                // Returns on the signal or after 200 ms; either way the inner loop checks the
                // headers.
                _evento?.WaitOne(MsDeEsperaDoEvento);
                // Takes back every finished buffer in turn and stops at the first one the driver
                // still holds.
                while (!_parando)
                {
                    var ponteiro = nint.Add(_memoriaDosCabecalhos, posicao * tamanhoDoCabecalho);
                    var cabecalho = Marshal.PtrToStructure<WAVEHDR>(ponteiro);
                    if ((cabecalho.dwFlags & WHDR_DONE) == 0) break; // driver ainda está com este buffer
                    short[]? amostras = null;
                    var bytes = (int)cabecalho.dwBytesRecorded;
                    // The byte count is halved with truncation; fewer than 2 bytes yields no
                    // samples and does not reset the stall timer, but the buffer is still queued
                    // again.
                    if (bytes >= 2)
                    {
                        amostras = new short[bytes / 2];
                        Marshal.Copy(cabecalho.lpData, amostras, 0, amostras.Length);
                    }
                    // Unprepare, prepare and add, in that order, queue the same memory again; the
                    // first error ends the thread.
                    var erroAoRepor = waveInUnprepareHeader(_dispositivo, ponteiro, (uint)tamanhoDoCabecalho);
                    if (erroAoRepor == MMSYSERR_NOERROR)
                        erroAoRepor = waveInPrepareHeader(_dispositivo, ponteiro, (uint)tamanhoDoCabecalho);
                    if (erroAoRepor == MMSYSERR_NOERROR)
                        erroAoRepor = waveInAddBuffer(_dispositivo, ponteiro, (uint)tamanhoDoCabecalho);
                    if (erroAoRepor != MMSYSERR_NOERROR)
                    {
                        // No notice while stopping, since Parar's reset and close make these calls
                        // fail on purpose.
                        if (!_parando) AvisarFim(FraseDoDispositivoPerdido(erroAoRepor));
                        return;
                    }
                    // Advances only after the buffer has been queued again.
                    posicao = (posicao + 1) % BuffersDoDriver;
                    if (amostras != null)
                    {
                        aUltimaEntrega = Environment.TickCount64;
                        // Entregar also runs the chunk and end callbacks, so an exception from any
                        // of them ends the capture with its message.
                        try { _nucleo.Entregar(amostras); }
                        catch (Exception ex) { AvisarFim("A escuta parou por um erro ao tratar o áudio: " + ex.Message); return; }
                    }
                }
                // With 200 ms waits, a stall is noticed about 3.0 to 3.2 s after the last chunk.
                if (!_parando && Environment.TickCount64 - aUltimaEntrega > MsSemAudioParaDesistir)
                {
                    AvisarFim("O microfone parou de entregar áudio. Ele pode ter sido desconectado. Conecte um microfone e ligue de novo.");
                    return;
                }
            }
        }

        private void AvisarFim(string causa)
        {
            // The first caller wins, whether that is the capture thread, the mute warning or
            // another path; later causes are dropped.
            if (Interlocked.Exchange(ref _jaAvisouFim, 1) != 0) return; // um aviso por captura
            // Exceptions from the handler are swallowed so that the capture thread can exit
            // normally.
            try { _aoFim(causa); } catch { }
        }

        /// <summary>
        /// Turns the known open errors into sentences for the user; any other code falls back to
        /// the system's own text.
        /// </summary>
        private static string FraseDoErroDeAbertura(uint erro) => erro switch
        {
            MMSYSERR_ALLOCATED => "O microfone está em uso por outro programa e não pode ser aberto.",
            MMSYSERR_BADDEVICEID or MMSYSERR_NODRIVER =>
                "O microfone escolhido não está mais disponível. Escolha outro microfone e ligue de novo.",
            MMSYSERR_NOTENABLED => "O microfone está desativado no Windows. Ative o microfone e ligue de novo.",
            MMSYSERR_NOTSUPPORTED or WAVERR_BADFORMAT =>
                "Este microfone não aceita gravar em 16 kHz mono. Escolha outro microfone e ligue de novo.",
            MMSYSERR_NOMEM => "Não houve memória para abrir o microfone. Feche outros programas e ligue de novo.",
            _ => "Não foi possível abrir o microfone: " + TextoCruDoErro(erro),
        };

        /// <summary>
        /// Used for errors while queueing a buffer again during capture; only a bad device id or
        /// missing driver reads as a disconnect.
        /// </summary>
        private static string FraseDoDispositivoPerdido(uint erro)
            => erro is MMSYSERR_BADDEVICEID or MMSYSERR_NODRIVER
                ? "O microfone foi desconectado. Conecte um microfone e ligue de novo."
                : "A captura do microfone parou: " + TextoCruDoErro(erro);

        private static string TextoCruDoErro(uint erro)
        {
            var texto = new StringBuilder(256);
            // Asks for up to 256 characters; if the call fails or returns nothing, the message
            // falls back to "código" and the number.
            return waveInGetErrorText(erro, texto, (uint)texto.Capacity) == MMSYSERR_NOERROR && texto.Length > 0
                ? texto.ToString()
                : "código " + erro;
        }
    }

    /// <summary>
    /// An init-only data holder; its string properties start empty rather than null.
    /// </summary>
    public sealed class ResultadoDoEnvio
    {
        public DesfechoDoBloco Tipo { get; init; }
        public int Status { get; init; }
        public string Codigo { get; init; } = "";
        public string Motivo { get; init; } = "";
        public string Mensagem { get; init; } = "";
        public int EsperarSegundos { get; init; }
        public int Bytes { get; init; }
        public bool Cortado { get; init; }
    }
}
