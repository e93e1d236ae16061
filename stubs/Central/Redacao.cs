// -----------------------------------------------------------------------------
// Stand-ins do que escreve e do que ouve, que não existem nesta máquina:
// - Escritor: o redator das sugestões (Heimdall). Regras simples sobre a entrada:
//   cada frase junta um molde do estilo escolhido a um tema tirado dos
//   interesses da persona e da categoria pedida. A central confere depois.
// - Transcritor: julga um bloco de fala só pelo sinal: duração e nível. Sem
//   nível nenhum é "vazia"; fala curta demais não vira assunto; pouco sinal
//   espalhado no bloco é ruído, não fala inteira.
// -----------------------------------------------------------------------------
namespace PrileZo.Central;

public static class Escritor
{
    public sealed record Estilo(string Id, string Nome, string Interesses, string[] Moldes);

    /// <summary>The styles offered; each Id is the archetype the persona route takes.</summary>
    public static readonly Estilo[] Estilos =
    {
        new("animado", "Animado", "jogadas, resenha, virada", new[]
        {
            "Falou em {0}, eu já fico empolgado!", "Essa parte de {0} tá muito boa hoje",
            "Bora que {0} é com você mesmo!", "Hoje o assunto é {0} e eu tô aqui pra isso",
        }),
        new("curioso", "Curioso", "estratégia, configuração, história do jogo", new[]
        {
            "Como você pensa {0} numa hora dessas?", "Tem alguma dica de {0} pra quem tá começando?",
            "O que mudou no seu jeito de ver {0}?", "Qual foi a primeira vez que você curtiu {0}?",
        }),
        new("parceiro", "Parceiro", "comunidade, conquistas, bom humor", new[]
        {
            "Tamo junto, {0} aqui é sempre bem-vindo", "Chegando pra apoiar: {0} é a melhor parte",
            "Valeu por trazer {0} pra live de hoje", "Quem curte {0} manda um salve aqui",
        }),
    };

    public const string NaoFalarPadrao = "política, religião, aposta";

    /// <summary>
    /// <paramref name="quantas"/> phrases: themes are the persona's interests plus the category,
    /// crossed with the style's templates, starting where the account's earlier requests stopped.
    /// </summary>
    public static List<string> Escrever(Persona persona, string categoria, int quantas, int jaEscritas)
    {
        var estilo = Estilos.FirstOrDefault(e => e.Id == persona.Arquetipo) ?? Estilos[0];
        var temas = persona.Interesses.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Append(categoria.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (temas.Length == 0) temas = new[] { "a live" };
        return Enumerable.Range(jaEscritas, quantas).Select(n =>
        {
            // Percorre tema a tema e, a cada volta nos temas, passa ao molde seguinte.
            var tema = temas[n % temas.Length];
            var molde = estilo.Moldes[n / temas.Length % estilo.Moldes.Length];
            return string.Format(molde, tema);
        }).ToList();
    }
}

public static class Transcritor
{
    private const int AmostrasPorQuadro = 320; // 20 ms a 16 kHz
    private const double Limiar = 0.02;        // RMS de quadro, em fração do fundo de escala
    private const double FalaMinima = 0.8;     // segundos de quadros com sinal

    /// <summary>
    /// Judges a 16 kHz block: (aproveitada, motivo). Motivos are the ones EnvioDeAudio knows.
    /// </summary>
    public static (bool Aproveitada, string Motivo) Julgar(ReadOnlySpan<short> amostras)
    {
        int quadros = 0, comSinal = 0;
        for (var i = 0; i + AmostrasPorQuadro <= amostras.Length; i += AmostrasPorQuadro, quadros++)
        {
            double soma = 0;
            foreach (var a in amostras.Slice(i, AmostrasPorQuadro)) soma += (double)a * a;
            if (Math.Sqrt(soma / AmostrasPorQuadro) / 32768.0 >= Limiar) comSinal++;
        }
        if (comSinal == 0) return (false, "vazia");
        if (comSinal * AmostrasPorQuadro / 16000.0 < FalaMinima) return (false, "curta demais para virar assunto");
        if (comSinal < quadros / 4) return (false, "fragmento de ruido, nao fala inteira");
        return (true, "");
    }
}
