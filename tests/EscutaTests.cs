/*
 * Covers the audio capture path. Vad compares chunk RMS against a calibrated threshold to decide
 * when speech starts and stops. NucleoDaCaptura keeps a ring pre-buffer and builds blocks between
 * IniciarBloco and FecharBloco. EnvioDeAudio packs samples into a 16 kHz mono 16-bit WAV within a
 * byte ceiling. The Vad tests pass times in milliseconds, so no clock is involved, while the
 * capture tests feed chunks through Entregar and read back blocks, the cut flag and the
 * constructor's two callbacks.
 */
using System.Buffers.Binary;
using System.Text;
using PrileZo.Escuta;

namespace PrileZo.Tests;

public class VadTests
{
    /// <summary>
    /// An empty list gives the floor of 120; otherwise the median times 3.5 is used unless it falls
    /// below 120. For example, the median of 110, 90, 100, 5 is (90 + 100) / 2 = 95, and 95 × 3.5 =
    /// 332.5.
    /// </summary>
    [Theory]
    [InlineData(new double[0], 120d)]
    [InlineData(new[] { 30d, 20d, 40d }, 120d)]   // 30 × 3,5 = 105, abaixo do piso
    [InlineData(new[] { 110d, 90d, 100d, 5d }, 332.5)] // mediana 95 × 3,5
    public void Calibrar_MedianaVezesFatorComPiso(double[] ruido, double limiar)
    {
        Assert.Equal(limiar, Vad.Calibrar(ruido));
    }

    [Fact]
    public void CalibrarComFala_DeixaDeForaAFalaDaJanela()
    {
        // 10 chunks de ruido 100 e 20 de fala 5000: a fala passa de p10 × 6 e sai da conta.
        var janela = Enumerable.Repeat(100d, 10).Concat(Enumerable.Repeat(5000d, 20)).ToArray();

        // The expected 350 is 100 × 3.5, so only the noise chunks are left in the median.
        Assert.Equal(350d, Vad.CalibrarComFala(janela));
    }

    [Theory]
    [InlineData(120d, FaseVad.Silencio, MotivoVad.Nenhum)] // igual ao limiar é silencio
    [InlineData(121d, FaseVad.Gravando, MotivoVad.ComecouFala)]
    public void DecidirEstado_ForaDeBloco_SoFalaAbre(double rms, FaseVad fase, MotivoVad motivo)
    {
        // A null state means outside a block. The comparison is strict, so RMS must exceed 120 to
        // open one, and both marks take the current time of 5000.
        var d = Vad.DecidirEstado(null, rms, 120d, 5000d);

        Assert.Equal((fase, false, motivo), (d.Estado.Fase, d.FecharBloco, d.Motivo));
        if (fase == FaseVad.Gravando)
            Assert.Equal((5000d, 5000d), (d.Estado.InicioBlocoMs, d.Estado.UltimaFalaMs));
    }

    /// <summary>
    /// With threshold 120, a pause of 1999 ms keeps recording and 2000 ms closes. Speech lasting
    /// 1000 ms is discarded as short while 1500 ms is sent. At 30000 ms from the start the ceiling
    /// wins even when the pause has also run out. FalaMs is the last speech mark, or now when the
    /// current chunk is speech.
    /// </summary>
    [Theory]
    [InlineData(0d, 1000d, 500d, 1500d, false, MotivoVad.Nenhum, null)]             // fala segue
    [InlineData(0d, 1000d, 10d, 2999d, false, MotivoVad.Nenhum, null)]              // pausa curta
    [InlineData(0d, 1500d, 10d, 3500d, true, MotivoVad.Silencio, 1500d)]            // pausa fecha
    [InlineData(0d, 1000d, 10d, 3000d, false, MotivoVad.DescartadoCurto, 1000d)]    // fala curta
    [InlineData(0d, 29000d, 500d, 30000d, true, MotivoVad.TempoMaximo, 30000d)]     // teto com fala
    [InlineData(0d, 27000d, 10d, 30000d, true, MotivoVad.TempoMaximo, 27000d)]      // teto antes da pausa
    [InlineData(0d, 1000d, 10d, 30000d, false, MotivoVad.DescartadoCurto, 1000d)]   // teto com fala curta
    [InlineData(null, null, 10d, 9000d, false, MotivoVad.Nenhum, null)]             // sem marcas: conta de agora
    public void DecidirEstado_Gravando(double? inicio, double? ultimaFala, double rms, double agora,
        bool fecha, MotivoVad motivo, double? falaMs)
    {
        var estado = new EstadoVad { Fase = FaseVad.Gravando, InicioBlocoMs = inicio, UltimaFalaMs = ultimaFala };

        var d = Vad.DecidirEstado(estado, rms, 120d, agora);

        Assert.Equal((fecha, motivo, falaMs), (d.FecharBloco, d.Motivo, d.FalaMs));
        // Any reason other than Nenhum, discards included, goes back to Silencio. While still
        // recording, the start mark is kept or set to now, and the last-speech mark moves to now
        // only when RMS exceeds the threshold.
        bool fechou = motivo != MotivoVad.Nenhum;
        Assert.Equal(fechou ? FaseVad.Silencio : FaseVad.Gravando, d.Estado.Fase);
        if (!fechou)
            Assert.Equal((inicio ?? agora, rms > 120d ? agora : ultimaFala ?? agora),
                (d.Estado.InicioBlocoMs!.Value, d.Estado.UltimaFalaMs!.Value));
    }
}

public class NucleoDaCapturaTests
{
    private static short[] Chunk(int tamanho, short valor) => Enumerable.Repeat(valor, tamanho).ToArray();

    [Theory]
    [InlineData(5, new short[] { 4, 5, 6, 7, 8, 9 })]  // o anel deu a volta: sai em ordem
    [InlineData(0, new short[] { 9 })]                 // sem pré-buffer
    public void Bloco_ComecaPeloPreBufferEmOrdem(int preBuffer, short[] esperado)
    {
        // The callbacks are unused here; the third argument is the pre-buffer size in samples.
        var nucleo = new NucleoDaCaptura(_ => { }, _ => { }, preBuffer);
        nucleo.Entregar([1, 2, 3]);
        nucleo.Entregar([4, 5, 6]);
        nucleo.Entregar([7, 8]);

        nucleo.IniciarBloco();
        nucleo.Entregar([9]);

        // With size 5, the eight samples delivered before the block leave 4 to 8 in the ring, read
        // oldest first, followed by the 9 recorded inside the block.
        Assert.Equal(esperado, nucleo.FecharBloco(true));
    }

    [Fact]
    public void ChunkMaiorQueOAnel_GuardaSoOFim()
    {
        var nucleo = new NucleoDaCaptura(_ => { }, _ => { }, 3);
        nucleo.Entregar([1, 2, 3, 4, 5]);

        nucleo.IniciarBloco();

        // A single chunk larger than the ring keeps only its last three samples.
        Assert.Equal(new short[] { 3, 4, 5 }, nucleo.FecharBloco(true));
    }

    [Fact]
    public void FecharSemSubir_DescartaEParaDeGravar()
    {
        var nucleo = new NucleoDaCaptura(_ => { }, _ => { }, 0);
        Assert.Null(nucleo.FecharBloco(true)); // fora de bloco

        nucleo.IniciarBloco();
        nucleo.Entregar([1]);
        // Closing with false returns null and ends the block, so the chunk delivered afterwards is
        // not recorded.
        Assert.Null(nucleo.FecharBloco(false));

        Assert.False(nucleo.Gravando);
        nucleo.Entregar([2]);
        Assert.Null(nucleo.FecharBloco(true));
    }

    [Fact]
    public void Teto_DescartaOChunkQuePassariaInteiro()
    {
        var nucleo = new NucleoDaCaptura(_ => { }, _ => { });
        var chunk = Chunk(NucleoDaCaptura.AmostrasPorChunk, 7);
        for (var i = 0; i < 5; i++) nucleo.Entregar(chunk); // enche o pré-buffer de 4800

        nucleo.IniciarBloco();
        for (var i = 0; i < 620; i++) nucleo.Entregar(chunk);
        Assert.False(nucleo.UltimoBlocoCortado);
        nucleo.Entregar(chunk);
        Assert.True(nucleo.UltimoBlocoCortado);

        // 639_680 is the pre-buffer plus the 620 accepted chunks; the 621st is dropped whole
        // rather than trimmed to fit.
        Assert.Equal(639_680, nucleo.FecharBloco(true)!.Length);
        nucleo.IniciarBloco();
        // Opening a new block clears the cut flag.
        Assert.False(nucleo.UltimoBlocoCortado);
    }

    /// <summary>
    /// The second callback fires once after an unbroken run of all-zero samples: 157 chunks cross
    /// the limit and 156 do not. A nonzero sample restarts the run, while an empty chunk neither
    /// restarts it nor triggers the first callback.
    /// </summary>
    [Theory]
    [InlineData(157, null, 0, true)]     // 160.000 amostras zeradas
    [InlineData(156, null, 0, false)]
    [InlineData(400, null, 0, true)]     // avisa uma vez só
    [InlineData(156, "ruido", 1, false)] // uma amostra não zerada zera a conta
    [InlineData(156, "vazio", 1, true)]  // chunk vazio não zera a conta
    public void Mudo_AvisaUmaVezDepoisDe10sDeZeros(int antes, string? meio, int depois, bool avisa)
    {
        var eventos = new List<string>();
        var nucleo = new NucleoDaCaptura(_ => eventos.Add("chunk"), _ => eventos.Add("fim"));
        var zeros = Chunk(NucleoDaCaptura.AmostrasPorChunk, 0);
        // Starts as all zeros and then gets a single sample of 1, so it differs from the silent
        // chunk in one place only.
        var ruido = Chunk(NucleoDaCaptura.AmostrasPorChunk, 0);
        ruido[500] = 1;

        for (var i = 0; i < antes; i++) nucleo.Entregar(zeros);
        if (meio == "ruido") nucleo.Entregar(ruido);
        if (meio == "vazio") nucleo.Entregar([]);
        for (var i = 0; i < depois; i++) nucleo.Entregar(zeros);

        Assert.Equal(avisa ? 1 : 0, eventos.Count(e => e == "fim"));
        Assert.Equal(antes + depois + (meio == "ruido" ? 1 : 0), eventos.Count(e => e == "chunk"));
        if (avisa && antes == 157)
            Assert.Equal("fim", eventos[^1]); // o chunk chega antes do aviso
    }
}

public class EnvioDeAudioTests
{
    /// <summary>
    /// The 44-byte header is taken off, then the rest is divided by 2 bytes per sample with any odd
    /// byte dropped: 47 gives 1, and 44 or less gives 0, never a negative count.
    /// </summary>
    [Theory]
    [InlineData(EnvioDeAudio.TetoDeBytesPadrao, 1_048_554)]
    [InlineData(47, 1)] // byte ímpar sobra
    [InlineData(44, 0)]
    [InlineData(10, 0)]
    public void MaximoDeAmostras_CabeDepoisDoCabecalho(int teto, int amostras)
    {
        Assert.Equal(amostras, EnvioDeAudio.MaximoDeAmostras(teto));
    }

    [Theory]
    [InlineData(3, false)]
    [InlineData(5, true)]
    public void EmWav_CabecalhoPcm16kMonoECorteDoFim(int quantas, bool cortado)
    {
        var registro = new List<string>();
        using var envio = new EnvioDeAudio(registrar: registro.Add);
        short[] amostras = new short[] { 1, -2, 300, 4, 5 }[..quantas];

        // The ceiling of 50 leaves 6 data bytes, so five samples are cut to three, the flag comes
        // back true and one message is logged.
        var (wav, foiCortado) = envio.EmWav(amostras, 50); // 50 bytes: cabem 3 amostras

        Assert.Equal(cortado, foiCortado);
        Assert.Equal(cortado ? 1 : 0, registro.Count);
        var b = wav.AsSpan();
        Assert.Equal(50, wav.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(b[..4]));
        // The RIFF size is 36 plus the data length; further down, byte rate 32000 is 16000 Hz × 2
        // bytes and block align is 2.
        Assert.Equal(36u + 6, BinaryPrimitives.ReadUInt32LittleEndian(b[4..]));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(b[8..16]));
        Assert.Equal(16u, BinaryPrimitives.ReadUInt32LittleEndian(b[16..]));
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(b[20..])); // PCM
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(b[22..])); // mono
        Assert.Equal(16000u, BinaryPrimitives.ReadUInt32LittleEndian(b[24..]));
        Assert.Equal(32000u, BinaryPrimitives.ReadUInt32LittleEndian(b[28..]));
        Assert.Equal(2, BinaryPrimitives.ReadUInt16LittleEndian(b[32..]));
        Assert.Equal(16, BinaryPrimitives.ReadUInt16LittleEndian(b[34..]));
        Assert.Equal("data", Encoding.ASCII.GetString(b[36..40]));
        Assert.Equal(6u, BinaryPrimitives.ReadUInt32LittleEndian(b[40..]));
        // Samples start at offset 44 as little-endian signed values, so -2 survives the round
        // trip.
        Assert.Equal(new short[] { 1, -2, 300 },
            new[] { 44, 46, 48 }.Select(i => BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(i))).ToArray());
    }
}
