namespace PrileZo.Escuta;

/// <summary>
/// Estado do detector de fala (VAD) entre os chunks de som.
/// </summary>
public sealed class EstadoVad
{
    /// <summary>
    /// Init-only: SessaoDeEscuta swaps in a new state for every chunk instead of mutating one.
    /// </summary>
    public required FaseVad Fase { get; init; }
    public required double? InicioBlocoMs { get; init; }
    public required double? UltimaFalaMs { get; init; }
}
