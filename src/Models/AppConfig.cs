namespace PrileZo.Models;

/// <summary>
/// The local settings in appconfig.json. A key missing from the file keeps the default here.
/// </summary>
public sealed class AppConfig
{
    // A central que o app usa; trocar aqui aponta o app para outra.
    public string ServerUrl { get; set; } = Ambiente.ServidorPadrao;
    /// <summary>
    /// What the X does: "minimizar" or "fechar"; anything else, "" included, asks on screen.
    /// </summary>
    public string AoFechar { get; set; } = "";
    // 1 normal, 2 mais devagar, 4 bem devagar.
    public int RitmoFator { get; set; } = 1;
    // A escuta estava ligada quando o app fechou: tenta religar sozinha.
    public bool EscutaLigada { get; set; }
    // Índice do microfone escolhido; -1 é o padrão do Windows.
    public int MicrofoneDaEscuta { get; set; } = -1;
}
