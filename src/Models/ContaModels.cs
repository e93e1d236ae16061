using System.Globalization;
using System.Text.Json.Serialization;

namespace PrileZo.Models;

// A conta como a central conta: papel, contas da Kick, cadastro e assinatura.
public sealed class VikingUser
{
    /// <summary>
    /// Days before the due date in which the plan counts as expiring (Vencendo).
    /// </summary>
    public const int DiasDeAviso = 7;

    public long KickUserId { get; set; }
    public string Name { get; set; } = "";
    public string FullName { get; set; } = "";
    public string ReferredBy { get; set; } = "";
    public UserRole Role { get; set; }
    public bool Approved { get; set; }
    public bool Blocked { get; set; }
    public bool HasCompleteAccessRequest { get; set; }
    public bool HasVerifiedReceiverAccount { get; set; }
    public bool HasSenderAccount { get; set; }
    public string SenderKickName { get; set; } = "";
    /// <summary>
    /// The channel names stay null when absent, because the window falls back from one to the
    /// next with ?? (ChannelSlug, AuthorizedChannelSlug, then Name).
    /// </summary>
    public string? ReceiverKickName { get; set; }
    public string? ReceiverChannelSlug { get; set; }
    public string? AuthorizedChannelSlug { get; set; }
    public string? ChannelSlug { get; set; }
    // Chave do plano como a central guarda ("mensal", "pro"...).
    public string Plano { get; set; } = "";
    public DateOnly? AssinaturaVenceEm { get; set; }
    // Já vem escrita pela central (dd/MM/yyyy).
    public string? AssinaturaCarenciaAte { get; set; }
    /// <summary>
    /// Overdue is the central's verdict (grace over, channel out of the network); the app never
    /// works it out from dates.
    /// </summary>
    public bool SubscriptionOverdue { get; set; }
    public bool IsSubscriptionExempt { get; set; }
    public CobrancaDoPlano? Cobranca { get; set; }

    /// <summary>
    /// Approved, not blocked, not overdue and out of the Pending role. Any one missing shuts the
    /// app's working parts.
    /// </summary>
    [JsonIgnore] public bool HasAppAccess =>
        Approved && !Blocked && !SubscriptionOverdue && Role != UserRole.Pending;

    /// <summary>
    /// Automation also needs a linked sender account; whether that account is authenticated is
    /// the session's business, not the user's.
    /// </summary>
    [JsonIgnore] public bool CanUseAutomation => HasAppAccess && HasSenderAccount;

    [JsonIgnore] public string RoleName => Role switch
    {
        UserRole.Owner => "Dono",
        UserRole.Admin => "ADM",
        UserRole.User => "Usuário",
        _ => "Pendente",
    };

    /// <summary>
    /// The plan key trimmed with its first letter capitalised: " mensal " gives "Mensal". Empty
    /// when there is no plan.
    /// </summary>
    [JsonIgnore] public string NomeDoPlano
    {
        get
        {
            var nome = Plano.Trim();
            return nome.Length == 0 ? "" : char.ToUpperInvariant(nome[0]) + nome[1..];
        }
    }

    [JsonIgnore] public string PastilhaDoPlano => NomeDoPlano.ToUpperInvariant();

    /// <summary>
    /// Due date as dd/MM/yyyy, and dd/MM in the short form. Both are empty with no due date or on
    /// an exempt account.
    /// </summary>
    [JsonIgnore] public string VenceEmTexto => VenceEm("dd/MM/yyyy");
    [JsonIgnore] public string VenceEmCurto => VenceEm("dd/MM");

    /// <summary>
    /// Past the due date (today excluded) while the central has not yet called it overdue. An
    /// exempt account is never in grace.
    /// </summary>
    [JsonIgnore] public bool EmCarencia =>
        !IsSubscriptionExempt && !SubscriptionOverdue
        && AssinaturaVenceEm is { } vence && vence < Hoje;

    /// <summary>
    /// Days from today to the due date, set only while the plan is expiring: 0 (due today) to
    /// DiasDeAviso. Null when exempt, overdue, without a due date, past it or further away.
    /// </summary>
    [JsonIgnore] public int? DiasRestantes
    {
        get
        {
            if (IsSubscriptionExempt || SubscriptionOverdue || AssinaturaVenceEm is not { } vence)
                return null;
            var dias = vence.DayNumber - Hoje.DayNumber;
            return dias is >= 0 and <= DiasDeAviso ? dias : null;
        }
    }

    [JsonIgnore] public bool Vencendo => DiasRestantes is not null;

    // O dia de hoje na hora de cá.
    private static DateOnly Hoje => DateOnly.FromDateTime(DateTime.Now);

    private string VenceEm(string formato) =>
        IsSubscriptionExempt || AssinaturaVenceEm is not { } vence
            ? ""
            : vence.ToString(formato, CultureInfo.InvariantCulture);
}

// O que a renovação soma e quanto custa, para o ADM e para o aviso de pagamento.
public sealed class CobrancaDoPlano
{
    public int DiasPadrao { get; set; }
    public string PrecoTexto { get; set; } = "";
}

public sealed class LoginResponse
{
    public string SessionToken { get; set; } = "";
    /// <summary>
    /// Never null, so the window can read the user right after assigning it; a payload without a
    /// user yields an empty, pending account with no access.
    /// </summary>
    public VikingUser User { get; set; } = new();
    public string AccountType { get; set; } = "";
    public bool SenderAuthenticated { get; set; }
}

// Estado das duas contas da sessão: a que recebe e a que comenta.
public sealed class AccountsStatus
{
    public string AccountType { get; set; } = "";
    public bool SenderLinked { get; set; }
    public bool SenderAuthenticated { get; set; }
    public string SenderIssue { get; set; } = "";
}

public sealed class RestauracaoDaEmissora
{
    public bool Ok { get; set; }
    public string AccountType { get; set; } = "";
    public bool SenderAuthenticated { get; set; }
    public string SenderKickName { get; set; } = "";
    public string SenderIssue { get; set; } = "";
    public string Code { get; set; } = "";
}

// O que o login da Kick precisa saber da central (sem segredo nenhum).
public sealed class PublicKickConfig
{
    public string ClientId { get; set; } = "";
    public string AuthorizationEndpoint { get; set; } = "";
    public string RedirectUri { get; set; } = "";
    public string Scopes { get; set; } = "";
}

public sealed class PlanosPublicos
{
    public string ChavePix { get; set; } = "";
}
