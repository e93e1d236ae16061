/*
 * Collects the reason typed when approving or renewing a VikingUser, in a dialog built through two
 * factory methods. ParaAprovar makes the reason required and shows who referred the account, while
 * ParaRenovar makes it optional and shows a billing summary instead. Both build the header from
 * the same helper lines. Confirm_Click then checks the trimmed text against the flag set at
 * construction. It sets DialogResult to true only when the text passes, so the caller reads Reason
 * after ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PrileZo.Models;

namespace PrileZo;

// -----------------------------------------------------------------------------
// Motivo da aprovação ou da renovação.
//
// Aprovar exige um motivo, que ela vai ler. Renovar aceita ficar em branco; o
// que for escrito fica na auditoria.
// -----------------------------------------------------------------------------
public partial class ApprovalReasonWindow : Window
{
    /// <summary>
    /// Set once by the factory method; it decides whether Confirm_Click rejects an empty reason.
    /// </summary>
    private readonly bool _motivoObrigatorio;

    /// <summary>
    /// Trimmed on every read, so a reason made only of spaces counts as length 0 in both checks.
    /// </summary>
    public string Reason => ReasonBox.Text.Trim();

    /// <summary>
    /// The factory methods are the only callers shown, and each sets the texts and the required
    /// flag together.
    /// </summary>
    private ApprovalReasonWindow(bool motivoObrigatorio)
    {
        InitializeComponent();
        _motivoObrigatorio = motivoObrigatorio;
    }

    public static ApprovalReasonWindow ParaAprovar(VikingUser user)
    {
        var janela = new ApprovalReasonWindow(motivoObrigatorio: true)
        {
            Title = "Aprovar " + NomeCurto(user) + " · Asgard Chat",
            HeadingText = { Text = "APROVAR " + NomeCurto(user).ToUpperInvariant() },
            TargetText = { Text = LinhaDaConta(user) + "\n" + LinhaDaIndicacao(user) },
            ReasonLabel = { Text = "MOTIVO (ELA VAI LER)" }
        };
        janela.ConfirmButton.Content = "APROVAR";
        janela.ReasonBox.Focus();
        return janela;
    }

    public static ApprovalReasonWindow ParaRenovar(VikingUser user)
    {
        var janela = new ApprovalReasonWindow(motivoObrigatorio: false)
        {
            Title = "Renovar " + NomeCurto(user) + " · Asgard Chat",
            HeadingText = { Text = "RENOVAR " + NomeCurto(user).ToUpperInvariant() },
            TargetText = { Text = LinhaDaConta(user) + "\n" + LinhaDaCobranca(user) },
            ReasonLabel = { Text = "MOTIVO (OPCIONAL, FICA NA AUDITORIA)" }
        };
        janela.ConfirmButton.Content = "RENOVAR";
        janela.ReasonBox.Focus();
        return janela;
    }

    // @ do canal quando tem, senão o nome da conta.
    private static string NomeCurto(VikingUser user)
    {
        var slug = user.ReceiverChannelSlug;
        return string.IsNullOrWhiteSpace(slug) ? user.Name : "@" + slug;
    }

    private static string LinhaDaConta(VikingUser user)
    {
        var nome = string.IsNullOrWhiteSpace(user.FullName) ? user.Name : user.FullName;
        var plano = user.NomeDoPlano.Length > 0 ? user.NomeDoPlano.ToUpperInvariant() : "";
        var vence = user.VenceEmTexto;

        // Plan and due date are appended only when non-empty, so an account without them yields
        // just "nome · @canal · papel".
        var linha = $"{nome} · {NomeCurto(user)} · {user.RoleName}";
        if (plano.Length > 0) linha += $" · {plano}";
        if (vence.Length > 0) linha += $" · vence {vence}";
        return linha;
    }

    private static string LinhaDaIndicacao(VikingUser user)
    {
        return string.IsNullOrWhiteSpace(user.ReferredBy)
            ? "Não informou quem indicou."
            : "Indicado por: " + user.ReferredBy.Trim();
    }

    private static string LinhaDaCobranca(VikingUser user)
    {
        var cobranca = user.Cobranca;
        // With no billing data, or with neither positive days nor price text, the generic sentence
        // is used; DiasPadrao 30 with empty PrecoTexto gives "A central soma 30 dias ao vencimento
        // atual quando a assinatura ainda vale."
        if (cobranca is null) return "A central soma os dias do plano dela ao vencimento atual.";

        var partes = new List<string>();
        if (cobranca.DiasPadrao > 0) partes.Add($"{cobranca.DiasPadrao} dias");
        if (cobranca.PrecoTexto.Length > 0) partes.Add(cobranca.PrecoTexto);

        return partes.Count == 0
            ? "A central soma os dias do plano dela ao vencimento atual."
            : "A central soma " + string.Join(" · ", partes) +
              " ao vencimento atual quando a assinatura ainda vale.";
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Example: "abc" (3 characters after trimming) is rejected, while 5 or more passes.
        if (_motivoObrigatorio && Reason.Length < 5)
        {
            MostrarAviso("Escreve o motivo com pelo menos 5 letras. Ela vai ler isso.");
            return;
        }

        // Motivo opcional: em branco passa, mas curto demais não vale como
        // anotação.
        if (!_motivoObrigatorio && Reason.Length is > 0 and < 5)
        {
            MostrarAviso("Ou deixa em branco, ou escreve pelo menos 5 letras.");
            return;
        }

        // Setting DialogResult closes the dialog with a true result; when a check fails the dialog
        // stays open with the warning shown.
        DialogResult = true;
    }

    private void MostrarAviso(string texto)
    {
        ValidationText.Text = texto;
        ValidationCard.Visibility = Visibility.Visible;
        // Focus goes back to the reason box so the text can be corrected right away.
        ReasonBox.Focus();
    }
}
