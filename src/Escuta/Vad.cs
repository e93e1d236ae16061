namespace PrileZo.Escuta;

/// <summary>Resultado do VAD para um chunk: o novo estado, se o bloco fecha e por quê.</summary>
public readonly record struct DecisaoVad(
    EstadoVad Estado,
    bool FecharBloco,
    MotivoVad Motivo = MotivoVad.Nenhum,
    double? FalaMs = null,
    double? DuracaoMs = null);

/// <summary>O contrato do VAD: como o corte de bloco é decidido.</summary>
public static class Vad
{
    public const int TaxaAmostragem = 16000;
    public const double FatorLimiar = 3.5;        // margem sobre o ruido do ambiente.
    public const double LimiarPiso = 120d;        // piso do limiar.
    public const int MsCalibracao = 2000;         // ms do ruido inicial.
    public const int MsJanelaRuido = 30_000;      // janela do ruido.
    public const int MsEntreRecalculos = 1_000;
    public const int MsSilencioFechaBloco = 2_000; // pausa que fecha o que falou.
    public const int MsBlocoMaximo = 30_000;      // teto: corta bloco longo.
    public const int MsFalaMinima = 1_500;        // descarta o que foi muito curto.
    public const int MsPreBuffer = 300;           // audio anterior entra com o bloco.
    public const double CorteSobreP10 = 6.0;      // chunk acima de p10*6 conta como fala e sai do recalculo.

    /// <summary>RMS das amostras do chunk; chunk vazio devolve 0.</summary>
    public static double CalcularRms(ReadOnlySpan<short> amostras)
    {
        var n = amostras.Length;
        if (n == 0) return 0;
        double soma = 0;
        for (var i = 0; i < n; i++)
        {
            double v = amostras[i];
            // The sum is kept in double because one squared short is up to about 1.07e9, so an int
            // sum would overflow after two samples.
            soma += v * v;
        }
        return Math.Sqrt(soma / n);
    }

    /// <summary>Mediana; lista vazia devolve 0.</summary>
    public static double Mediana(IReadOnlyList<double> valores)
    {
        var copia = OrdenarCopia(valores);
        if (copia.Length == 0) return 0;
        // Example: sorted [1, 2, 3, 9] gives meio 2 and a median of (2 + 3) / 2 = 2.5.
        int meio = copia.Length >> 1;
        if (copia.Length % 2 == 1) return copia[meio];
        return (copia[meio - 1] + copia[meio]) / 2d;
    }

    /// <summary>Percentil pelo indice arredondado para baixo; lista vazia devolve 0.</summary>
    public static double Percentil(IReadOnlyList<double> valores, double p)
    {
        var copia = OrdenarCopia(valores);
        if (copia.Length == 0) return 0;
        // Example: with 10 values and p = 0.1, floor(0.9) = 0 picks the smallest. The clamp keeps
        // a p outside 0..1 inside the array.
        int indice = (int)Math.Min(copia.Length - 1, Math.Max(0, Math.Floor(p * (copia.Length - 1))));
        return copia[indice];
    }

    /// <summary>Mediana do ruido vezes fator, com piso.</summary>
    public static double Calibrar(IReadOnlyList<double> rmsDoRuido)
    {
        if (rmsDoRuido == null || rmsDoRuido.Count == 0) return LimiarPiso;
        var ruidoTipico = Mediana(rmsDoRuido);
        // Example: a median noise of 30 gives 105, which is under the floor, so 120 is used. A
        // median of 100 gives 350.
        return Math.Max(ruidoTipico * FatorLimiar, LimiarPiso);
    }

    /// <summary>Para recalculo com fala na janela: deixa de fora o que passa de p10 vezes o corte.</summary>
    public static double CalibrarComFala(IReadOnlyList<double> rmsDaJanela)
    {
        if (rmsDaJanela == null || rmsDaJanela.Count == 0) return LimiarPiso;
        var p10 = Percentil(rmsDaJanela, 0.1);
        // If p10 is 0, the cut is 0 and only zero RMS values stay in the calibration.
        var limiteCorte = p10 * CorteSobreP10;
        var mantidos = new List<double>(rmsDaJanela.Count);
        foreach (var rms in rmsDaJanela)
        {
            if (rms <= limiteCorte)
                mantidos.Add(rms);
        }
        return Calibrar(mantidos.Count > 0 ? mantidos : rmsDaJanela);
    }

    /// <summary>Estado inicial: silencio, sem bloco aberto.</summary>
    public static EstadoVad CriarEstadoInicial() => new()
    {
        Fase = FaseVad.Silencio,
        InicioBlocoMs = null,
        UltimaFalaMs = null,
    };

    /// <summary>Decide a fase do chunk: fala abre bloco, Gravando fecha por silencio ou teto, e descarta fala curta.</summary>
    public static DecisaoVad DecidirEstado(EstadoVad? estadoAtual, double rms, double limiar, double agoraMs)
    {
        var estado = estadoAtual ?? CriarEstadoInicial();
        // This is strictly greater, so an RMS equal to the threshold counts as silence.
        bool comFala = rms > limiar;

        if (estado.Fase != FaseVad.Gravando)
        {
            if (!comFala)
                return new DecisaoVad(estado, false);
            var novo = new EstadoVad { Fase = FaseVad.Gravando, InicioBlocoMs = agoraMs, UltimaFalaMs = agoraMs };
            // Opening a block never closes it on the same chunk.
            return new DecisaoVad(novo, false, MotivoVad.ComecouFala);
        }

        // A Gravando state missing its start or its last speech time takes the current time, so
        // duration or silence counts from now.
        var inicio = estado.InicioBlocoMs ?? agoraMs;
        var ultimaFala = comFala ? agoraMs : (estado.UltimaFalaMs ?? agoraMs);

        var duracao = agoraMs - inicio;
        var silencio = agoraMs - ultimaFala;
        // Speech runs from the block start to the last loud chunk, so trailing silence never
        // counts toward MsFalaMinima.
        var fala = ultimaFala - inicio;

        // The cap is checked before silence, so a chunk that hits both reports TempoMaximo or
        // DescartadoCurto, never Silencio.
        if (duracao >= MsBlocoMaximo)
        {
            bool ok = fala >= MsFalaMinima;
            return new DecisaoVad(
                CriarEstadoInicial(),
                ok,
                ok ? MotivoVad.TempoMaximo : MotivoVad.DescartadoCurto,
                FalaMs: fala,
                DuracaoMs: duracao);
        }

        // Example: start 0, last speech 1000, now 3000. The silence of 2000 closes the block, but
        // speech of 1000 is under 1500, so it is discarded.
        if (silencio >= MsSilencioFechaBloco)
        {
            bool ok = fala >= MsFalaMinima;
            return new DecisaoVad(
                CriarEstadoInicial(),
                ok,
                ok ? MotivoVad.Silencio : MotivoVad.DescartadoCurto,
                FalaMs: fala,
                DuracaoMs: duracao);
        }

        var estavel = new EstadoVad { Fase = FaseVad.Gravando, InicioBlocoMs = inicio, UltimaFalaMs = ultimaFala };
        return new DecisaoVad(estavel, false);
    }

    /// <summary>
    /// Sorting a copy leaves the caller's list in its original order.
    /// </summary>
    private static double[] OrdenarCopia(IReadOnlyList<double> valores)
    {
        var copia = new double[valores.Count];
        for (var i = 0; i < copia.Length; i++) copia[i] = valores[i];
        Array.Sort(copia);
        return copia;
    }
}
