// SUBSTITUTO: isto NÃO é um microfone. Faz as vezes do dispositivo de captura
// (CapturaDoMicrofone, que só existe no Windows) lendo um WAV de 16 kHz mono
// 16 bits e entregando-o em chunks ao mesmo NucleoDaCaptura do app, para que a
// SessaoDeEscuta rode aqui como roda na janela.
using System.Buffers.Binary;
using PrileZo.Escuta;

namespace PrileZo.Stubs;

/// <summary>
/// Stand-in capture fed from a 16 kHz mono 16-bit PCM WAV file. Chunks of
/// NucleoDaCaptura.AmostrasPorChunk samples go through the real core, one after another, with
/// the given pause between them (the real 64 ms by default). When the file ends the feed just
/// stops, as a muted line would; no end notice is sent. A file in any other format fails the
/// open with ErroDeMicrofoneException.
/// </summary>
public sealed class CapturaDeArquivo : ICapturaDeAudio
{
    private readonly NucleoDaCaptura _nucleo;
    private readonly short[] _amostras;
    private readonly TimeSpan _pausa;
    private readonly CancellationTokenSource _parar = new();

    private CapturaDeArquivo(short[] amostras, TimeSpan pausa, Action<short[]> aoChunk, Action<string> aoFim)
    {
        _amostras = amostras;
        _pausa = pausa;
        _nucleo = new NucleoDaCaptura(aoChunk, aoFim);
    }

    // O mesmo papel de CapturaDoMicrofone.Fabricar: o que a SessaoDeEscuta recebe para abrir.
    public static AbrirCapturaAsync Fabricar(string caminhoDoWav, TimeSpan? pausaEntreChunks = null)
        => (aoChunk, aoFim) =>
        {
            var captura = new CapturaDeArquivo(LerWav(caminhoDoWav),
                pausaEntreChunks ?? TimeSpan.FromMilliseconds(NucleoDaCaptura.AmostrasPorChunk / 16.0), aoChunk, aoFim);
            // Como o microfone: aberto é escutando.
            _ = Task.Run(captura.EntregarAsync);
            return Task.FromResult<ICapturaDeAudio>(captura);
        };

    public void IniciarBloco() => _nucleo.IniciarBloco();
    public Task<short[]> FecharBlocoAsync(bool subir) => Task.FromResult(_nucleo.FecharBloco(subir) ?? []);
    public void Parar() => _parar.Cancel();

    private async Task EntregarAsync()
    {
        for (var i = 0; i < _amostras.Length && !_parar.IsCancellationRequested; i += NucleoDaCaptura.AmostrasPorChunk)
        {
            _nucleo.Entregar(_amostras[i..Math.Min(_amostras.Length, i + NucleoDaCaptura.AmostrasPorChunk)]);
            if (_pausa > TimeSpan.Zero)
                await Task.Delay(_pausa);
        }
    }

    /// <summary>
    /// Walks the RIFF chunks for "fmt " and "data"; only PCM (tag 1), one channel, 16000 Hz and
    /// 16 bits pass.
    /// </summary>
    private static short[] LerWav(string caminho)
    {
        var arquivo = File.ReadAllBytes(caminho);
        const string formatoErrado = "Este arquivo não é um WAV de 16 kHz mono 16 bits.";
        if (arquivo.Length < 12 || !arquivo.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !arquivo.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            throw new ErroDeMicrofoneException(formatoErrado);

        var formatoOk = false;
        for (var p = 12; p + 8 <= arquivo.Length;)
        {
            var id = arquivo.AsSpan(p, 4);
            var tamanho = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(arquivo.AsSpan(p + 4, 4)), (uint)(arquivo.Length - p - 8));
            var corpo = arquivo.AsSpan(p + 8, tamanho);
            if (id.SequenceEqual("fmt "u8) && tamanho >= 16)
                formatoOk = BinaryPrimitives.ReadUInt16LittleEndian(corpo) == 1
                    && BinaryPrimitives.ReadUInt16LittleEndian(corpo[2..]) == 1
                    && BinaryPrimitives.ReadUInt32LittleEndian(corpo[4..]) == 16000
                    && BinaryPrimitives.ReadUInt16LittleEndian(corpo[14..]) == 16;
            else if (id.SequenceEqual("data"u8))
            {
                if (!formatoOk) break;
                var amostras = new short[tamanho / 2];
                for (var i = 0; i < amostras.Length; i++)
                    amostras[i] = BinaryPrimitives.ReadInt16LittleEndian(corpo[(i * 2)..]);
                return amostras;
            }
            // Blocos RIFF de tamanho ímpar levam um byte de enchimento.
            p += 8 + tamanho + (tamanho & 1);
        }

        throw new ErroDeMicrofoneException(formatoErrado);
    }
}
