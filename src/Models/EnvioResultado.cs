namespace PrileZo.Models;

/// <summary>
/// One send cycle as ServerApi read it: the status decides Tipo, the body fills the rest. Not a
/// JSON payload; ServerApi builds it field by field.
/// </summary>
public sealed class EnvioResultado
{
    public EnvioTipo Tipo { get; set; }
    public int Status { get; set; }
    // O "code" do erro; null quando a central não mandou.
    public string? Codigo { get; set; }
    public string Reason { get; set; } = "";
    public string Slug { get; set; } = "";
    // Posição da frase recusada, quando a central aponta uma.
    public int? Index { get; set; }
    public string Message { get; set; } = "";
    public int EsperarSegundos { get; set; }

    /// <summary>
    /// The sender account fell: expired Kick access, or the code (else the reason)
    /// "sem_emissora". Exact, case-sensitive codes.
    /// </summary>
    public bool PelaEmissora => Tipo == EnvioTipo.KickExpirou || CodigoDaParada == "sem_emissora";

    /// <summary>
    /// The automation consent is gone at the central: code (else reason) "sem_termo" or
    /// "termo_revogado".
    /// </summary>
    public bool PeloTermo => CodigoDaParada is "sem_termo" or "termo_revogado";

    private string CodigoDaParada => Codigo ?? Reason;
}
