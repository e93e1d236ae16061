using System.Text.Json.Serialization;

namespace PrileZo.Models;

/// <summary>
/// Phrase rules from the central. The defaults stand until it answers; the window clamps every
/// value and sets Carregada only after a successful load.
/// </summary>
public sealed class ClientPolicy
{
    public int MinMessageLength { get; set; } = 5;
    public int MaxMessageLength { get; set; } = 200;
    public int RequiredAutomationMessages { get; set; } = 10;
    public int MaxSavedMessages { get; set; } = 50;
    [JsonIgnore] public bool Carregada { get; set; }
}

// O acervo de frases de uma conta, na ordem em que a central guarda.
public sealed class MessageRecord
{
    // De quem é o acervo: as rotas do ADM apontam a conta por ele.
    public long KickUserId { get; set; }
    public List<string> Messages { get; set; } = new();
    // O veredito da central por frase, pela posição.
    public List<DetalheMensagem> Detalhes { get; set; } = new();

    /// <summary>
    /// One fresh row per phrase, Index being its position in Messages (the index the edit and
    /// delete routes take). A phrase counts as valid only when the central's verdict for that
    /// position says so; no verdict means not valid.
    /// </summary>
    public List<DetalheMensagem> Linhas() =>
        Messages.Select((texto, i) => new DetalheMensagem
        {
            Index = i,
            Texto = texto,
            Valida = Detalhes.Any(d => d.Index == i && d.Valida),
        }).ToList();
}

public sealed class DetalheMensagem
{
    public int Index { get; set; }
    public string Texto { get; set; } = "";
    public bool Valida { get; set; }
    // Primeiro clique em apagar arma; o segundo apaga.
    [JsonIgnore] public bool ApagarArmado { get; set; }
}

// Um estilo pronto do Heimdall; o Id é o arquétipo que a central aceita.
public sealed class HeimdallEstilo
{
    public string Id { get; set; } = "";
    public string Nome { get; set; } = "";
}

// Uma sugestão do Heimdall esperando a pessoa aprovar ou descartar.
public sealed class HeimdallRascunho
{
    public long Id { get; set; }
    // A pessoa pode editar antes de aprovar; vai o texto editado.
    public string Texto { get; set; } = "";
    public bool PodeAprovar { get; set; }
    // Caixa marcada na lista: estado da tela, não da central.
    [JsonIgnore] public bool Marcado { get; set; }
}

// Os jogos vêm no estado do Heimdall; a tela ainda não lê nada deles.
public sealed class HeimdallJogo
{
}

public sealed class HeimdallDescartada
{
    public string Motivo { get; set; } = "";
}
