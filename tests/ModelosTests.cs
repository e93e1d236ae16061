/*
 * Unit tests for the computed properties of the models. They cover VikingUser access, role label,
 * plan name and due-date warnings, the line list of MessageRecord, the flags of EnvioResultado,
 * and how EnvioFeito renders its line and delivery status.
 */
using PrileZo.Models;

namespace PrileZo.Tests;

public class VikingUserTests
{
    /// <summary>
    /// Local date, so due dates are built relative to the day the test runs.
    /// </summary>
    private static DateOnly Hoje => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Access needs approval, no block, no overdue subscription and a role other than Pending. Each
    /// false row breaks exactly one of these, and roles Admin and Owner get no exemption.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, UserRole.User, true)]
    [InlineData(false, false, false, UserRole.User, false)]
    [InlineData(true, true, false, UserRole.Admin, false)]
    [InlineData(true, false, true, UserRole.Owner, false)]
    [InlineData(true, false, false, UserRole.Pending, false)]
    public void HasAppAccess_PedeAprovadoSemBloqueioEmDiaEForaDePendente(
        bool aprovado, bool bloqueado, bool vencida, UserRole papel, bool acesso)
    {
        var u = new VikingUser { Approved = aprovado, Blocked = bloqueado, SubscriptionOverdue = vencida, Role = papel };

        Assert.Equal(acesso, u.HasAppAccess);
    }

    [Theory]
    [InlineData(UserRole.Owner, "Dono")]
    [InlineData(UserRole.Admin, "ADM")]
    [InlineData(UserRole.User, "Usuário")]
    [InlineData(UserRole.Pending, "Pendente")]
    public void RoleName_NomeDoPapelNaTela(UserRole papel, string nome)
    {
        Assert.Equal(nome, new VikingUser { Role = papel }.RoleName);
    }

    /// <summary>
    /// The plan is trimmed and capitalised for the name and upper-cased for the badge. A
    /// whitespace-only plan gives empty text for both.
    /// </summary>
    [Theory]
    [InlineData(" mensal ", "Mensal", "MENSAL")]
    [InlineData("  ", "", "")]
    public void NomeDoPlano_AparadoComInicialMaiuscula(string plano, string nome, string pastilha)
    {
        var u = new VikingUser { Plano = plano };

        Assert.Equal((nome, pastilha), (u.NomeDoPlano, u.PastilhaDoPlano));
    }

    /// <summary>
    /// The warning covers 0 to 7 days left, so 8 days gives no DiasRestantes and 0 days is still a
    /// warning. A past date means grace only while the central has not already marked the
    /// subscription overdue. An exempt account never warns or enters grace.
    /// </summary>
    [Theory]
    [InlineData(8, false, false, null, false, false)]  // longe: nada
    [InlineData(7, false, false, 7, true, false)]      // entra no aviso
    [InlineData(0, false, false, 0, true, false)]      // vence hoje: ainda não é carência
    [InlineData(-1, false, false, null, false, true)]  // passou: carência
    [InlineData(-1, false, true, null, false, false)]  // a central já deu por vencida
    [InlineData(3, true, false, null, false, false)]   // isenta
    [InlineData(-3, true, false, null, false, false)]
    public void Vencimento_AvisoECarencia(int diasAteVencer, bool isenta, bool vencida,
        int? diasRestantes, bool vencendo, bool carencia)
    {
        var u = new VikingUser
        {
            AssinaturaVenceEm = Hoje.AddDays(diasAteVencer),
            IsSubscriptionExempt = isenta,
            SubscriptionOverdue = vencida,
        };

        Assert.Equal((diasRestantes, vencendo, carencia), (u.DiasRestantes, u.Vencendo, u.EmCarencia));
    }

    [Fact]
    public void SemVencimento_NadaVenceENemTexto()
    {
        var u = new VikingUser();

        // With no due date, every due-date property is null, false or empty.
        Assert.Equal((null, false, false, "", ""), (u.DiasRestantes, u.Vencendo, u.EmCarencia, u.VenceEmTexto, u.VenceEmCurto));
    }

    [Theory]
    [InlineData(false, "05/03/2026", "05/03")]
    [InlineData(true, "", "")]
    public void VenceEmTexto_DataDaCentralOuVazioSeIsenta(bool isenta, string texto, string curto)
    {
        // 5 March 2026 renders as dd/MM/yyyy for the long text and dd/MM for the short one. An
        // exempt account blanks both.
        var u = new VikingUser { AssinaturaVenceEm = new DateOnly(2026, 3, 5), IsSubscriptionExempt = isenta };

        Assert.Equal((texto, curto), (u.VenceEmTexto, u.VenceEmCurto));
    }
}

public class MensagensEEnviosTests
{
    [Fact]
    public void Linhas_UmaPorFrasePelaPosicao_ValidaSoComVeredito()
    {
        // Verdicts are matched by Index, not by list order. Index 1 has no verdict and so is not
        // valid, and index 0 has a verdict of false.
        var registro = new MessageRecord
        {
            Messages = ["primeira", "segunda", "terceira"],
            Detalhes = [new() { Index = 2, Valida = true }, new() { Index = 0, Valida = false }],
        };

        var linhas = registro.Linhas();

        Assert.Equal(
            new[] { (0, "primeira", false), (1, "segunda", false), (2, "terceira", true) },
            linhas.Select(l => (l.Index, l.Texto, l.Valida)).ToArray());
    }

    /// <summary>
    /// PelaEmissora is true for KickExpirou, or for Erro with sem_emissora. PeloTermo is true for
    /// SemAcesso with sem_termo or termo_revogado. Reason is consulted only when Codigo is null.
    /// </summary>
    [Theory]
    [InlineData(EnvioTipo.KickExpirou, null, "", true, false)]
    [InlineData(EnvioTipo.Erro, "sem_emissora", "", true, false)]
    [InlineData(EnvioTipo.Erro, null, "sem_emissora", true, false)] // sem código, vale o reason
    [InlineData(EnvioTipo.SemAcesso, "sem_termo", "", false, true)]
    [InlineData(EnvioTipo.SemAcesso, null, "termo_revogado", false, true)]
    [InlineData(EnvioTipo.SemAcesso, "bloqueado", "sem_termo", false, false)] // o código vence o reason
    [InlineData(EnvioTipo.Erro, "SEM_TERMO", "", false, false)]
    public void PelaEmissoraEPeloTermo_SaemDoCodigoOuDoReason(EnvioTipo tipo, string? codigo, string reason,
        bool pelaEmissora, bool peloTermo)
    {
        var r = new EnvioResultado { Tipo = tipo, Codigo = codigo, Reason = reason };

        Assert.Equal((pelaEmissora, peloTermo), (r.PelaEmissora, r.PeloTermo));
    }

    [Theory]
    [InlineData("2024-05-01T15:00:00", "canal", "Jogo", "  @canal  (Jogo)")]
    [InlineData("2024-05-01T15:00:00Z", " ", "", "")]
    public void EnvioFeito_Linha_DataNaHoraDeCaESegmentosOpcionais(string em, string canal, string jogo, string resto)
    {
        var envio = new EnvioFeito { Em = em, Canal = canal, Jogo = jogo };
        // The expected date is 15:00 UTC shown in local time. Both rows share it, so a timestamp
        // without a zone is read as UTC.
        var data = new DateTime(2024, 5, 1, 15, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString("dd/MM HH:mm");

        // Channel and game are appended with two leading spaces each as "@canal" and "(Jogo)". A
        // blank channel and an empty game leave only the date.
        Assert.Equal(data + resto, envio.Linha);
    }

    [Fact]
    public void EnvioFeito_Linha_DataIlegivelSaiComoVeio()
    {
        // A date that cannot be parsed appears unchanged.
        Assert.Equal("ontem", new EnvioFeito { Em = "ontem" }.Linha);
    }

    /// <summary>
    /// Only the exact lowercase text "entregue" counts as delivered.
    /// </summary>
    [Theory]
    [InlineData("entregue", true)]
    [InlineData("Entregue", false)]
    [InlineData("recusado", false)]
    public void EnvioFeito_Entregue_SoOTextoExato(string resultado, bool entregue)
    {
        Assert.Equal(entregue, new EnvioFeito { Resultado = resultado }.Entregue);
    }
}
