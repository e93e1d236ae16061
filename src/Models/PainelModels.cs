namespace PrileZo.Models;

public sealed class DashboardStats
{
    public int OnlineChannels { get; set; }
    public int OfflineChannels { get; set; }
    public int OpenAccounts { get; set; }
}

// Quem está com o app aberto (só ADM vê).
public sealed class AppPresenceResponse
{
    public int TotalAccounts { get; set; }
    public int OpenAccounts { get; set; }
    public int ClosedAccounts { get; set; }
    public int PresenceWindowSeconds { get; set; }
    public List<AppPresenceUser> Users { get; set; } = new();
}

public sealed class AppPresenceUser
{
    public string DisplayText { get; set; } = "";
    public bool AppOpen { get; set; }
    // Versão que o app mandou no cabeçalho; vazia quando não informou.
    public string VersaoCliente { get; set; } = "";

    /// <summary>
    /// "v" plus the reported version, or "sem versão" when none was reported.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string VersaoTexto =>
        string.IsNullOrWhiteSpace(VersaoCliente) ? "sem versão" : "v" + VersaoCliente.Trim();
}

// Resposta da central a uma ação do ADM sobre uma conta.
public sealed class AcaoDoAdm
{
    public string Message { get; set; } = "";
}
