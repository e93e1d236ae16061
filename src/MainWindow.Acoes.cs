using System.Windows;
using System.Windows.Controls;
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo;

// -----------------------------------------------------------------------------
// O que os botões pedem à central: aprovar e renovar contas, trocar o canal de
// uma conta, mexer nas frases de uma conta (ADM) e nas minhas.
// -----------------------------------------------------------------------------
public partial class MainWindow
{
    // ---- ADM: contas ----

    private void AdminList_SelectionChanged(object sender, SelectionChangedEventArgs e) => AtualizarBotoesDoAdm();

    private async void Approve_Click(object sender, RoutedEventArgs e)
    {
        if (!IsAdmin() || PendingList.SelectedItem is not VikingUser conta) return;
        await AcaoComMotivoAsync(conta, ApprovalReasonWindow.ParaAprovar(conta), "approve", "aprovar", "aprovada");
    }

    private async void Renew_Click(object sender, RoutedEventArgs e)
    {
        if (!IsAdmin() || UsersList.SelectedItem is not VikingUser conta) return;
        await AcaoComMotivoAsync(conta, ApprovalReasonWindow.ParaRenovar(conta), "renew", "renovar", "renovada");
    }

    /// <summary>
    /// Nothing reaches the central unless the reason dialog was confirmed; the reason it checked
    /// goes with the action.
    /// </summary>
    private async Task AcaoComMotivoAsync(VikingUser conta, ApprovalReasonWindow dialogo, string acao, string verbo, string feita)
    {
        dialogo.Owner = this;
        if (dialogo.ShowDialog() != true) return;
        await AcaoDoAdmAsync(async () =>
        {
            var resposta = await _server.ActionAsync(conta.KickUserId, acao, dialogo.Reason);
            // Resposta sem texto ainda é ação aceita.
            return string.IsNullOrWhiteSpace(resposta.Message) ? $"Conta @{conta.Name} {feita}." : resposta.Message;
        }, $"Não consegui {verbo} @{conta.Name}.", RecarregarListasDoAdmAsync);
    }

    private async void UserChannel_Click(object sender, RoutedEventArgs e)
    {
        if (!IsAdmin() || UsersList.SelectedItem is not VikingUser conta) return;
        var canal = ShowChannelNameDialog(
            $"Canal de @{conta.Name} · Asgard Chat",
            $"CANAL DE @{conta.Name.ToUpperInvariant()}",
            "O canal da KICK por onde essa conta entra na rede.",
            conta.ChannelSlug ?? conta.ReceiverChannelSlug ?? "");
        // Null é cancelar; vazio é um nome que só tinha barras.
        if (string.IsNullOrEmpty(canal)) return;
        await AcaoDoAdmAsync(async () =>
        {
            var atualizada = await _server.AdminSetChannelAsync(conta.KickUserId, canal);
            return $"Canal de @{conta.Name} agora é @{atualizada.ChannelSlug ?? canal}.";
        }, $"Não consegui trocar o canal de @{conta.Name}.", RecarregarListasDoAdmAsync);
    }

    /// <summary>
    /// Runs one admin request and shows what the central answered as the admin notice. Whatever
    /// the outcome, <paramref name="recarregar"/> reloads the list it touched, so the screen shows
    /// what the central holds now. True when the central took it.
    /// </summary>
    private async Task<bool> AcaoDoAdmAsync(Func<Task<string>> pedido, string falha, Func<Task> recarregar)
    {
        var feito = false;
        try
        {
            MostrarAvisoDoAdm(await pedido(), false, true);
            feito = true;
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (LimiteException limite)
        {
            AguardarLimite(limite);
            MostrarAvisoDoAdm(falha + " " + FraseDoErro(limite), true, false);
        }
        catch (Exception ex)
        {
            Log("ADM: " + falha + " " + ex.Message);
            MostrarAvisoDoAdm(falha + " " + FraseDoErro(ex), true, false);
        }
        await recarregar();
        return feito;
    }

    // ---- ADM: frases das contas ----

    private async void AdminAddMessage_Click(object sender, RoutedEventArgs e)
    {
        var texto = AdminMessageBox.Text.Trim();
        if (texto.Length == 0)
        {
            MostrarAvisoDoAdm("Escreve a frase antes de acrescentar.", false, false);
            return;
        }
        if (await FrasesDaContaAsync(id => _server.AdminAddMessageAsync(id, texto), "Frase acrescentada", "Não consegui acrescentar a frase."))
            AdminMessageBox.Clear();
    }

    private async void AdminEditMessage_Click(object sender, RoutedEventArgs e)
    {
        var indice = AdminUserMessagesList.SelectedIndex;
        var texto = AdminMessageBox.Text.Trim();
        if (indice < 0 || texto.Length == 0)
        {
            MostrarAvisoDoAdm("Marca a frase na lista e escreve o texto novo.", false, false);
            return;
        }
        if (await FrasesDaContaAsync(id => _server.AdminEditMessageAsync(id, indice, texto), "Frase trocada", "Não consegui trocar a frase."))
            AdminMessageBox.Clear();
    }

    private async void AdminDeleteMessage_Click(object sender, RoutedEventArgs e)
    {
        var indice = AdminUserMessagesList.SelectedIndex;
        if (indice < 0)
        {
            MostrarAvisoDoAdm("Marca na lista a frase que quer apagar.", false, false);
            return;
        }
        await FrasesDaContaAsync(id => _server.AdminDeleteMessageAsync(id, indice), "Frase apagada", "Não consegui apagar a frase.");
    }

    /// <summary>
    /// Changes the phrases of the account picked in the users list, the one the list shows. The
    /// index is the line's position in that list. The card stays disabled until the list reloads,
    /// so a second click cannot send the same change twice.
    /// </summary>
    private async Task<bool> FrasesDaContaAsync(Func<long, Task> pedido, string feito, string falha)
    {
        if (!IsAdmin()) return false;
        if (UsersList.SelectedItem is not VikingUser conta)
        {
            MostrarAvisoDoAdm("Escolhe uma conta em USUÁRIOS primeiro.", false, false);
            return false;
        }
        AdminMessagesCard.IsEnabled = false;
        try
        {
            return await AcaoDoAdmAsync(async () =>
            {
                await pedido(conta.KickUserId);
                return $"{feito} nas frases de @{conta.Name}.";
            }, falha, LoadAdminMessagesAsync);
        }
        finally
        {
            AdminMessagesCard.IsEnabled = true;
        }
    }

    // ---- minhas frases ----

    private async void AddMessage_Click(object sender, RoutedEventArgs e)
    {
        var texto = MyMessageBox.Text.Trim();
        if (texto.Length == 0) return;
        if (await MexerNoAcervoAsync(null, _ => _server.AddMyMessageAsync(texto), "Não consegui salvar a frase."))
            MyMessageBox.Clear();
    }

    private async void EditMessage_Click(object sender, RoutedEventArgs e)
    {
        if (MyMessagesList.SelectedItem is not DetalheMensagem linha)
        {
            MostrarAvisoDoAcervo("Marca na lista a frase que quer trocar.");
            return;
        }
        var texto = MyMessageBox.Text.Trim();
        if (texto.Length < MinMessageLength || texto.Length > MaxMessageLength)
        {
            MostrarAvisoDoAcervo($"Escreve o texto novo da frase, entre {MinMessageLength} e {MaxMessageLength} caracteres.");
            return;
        }
        if (await MexerNoAcervoAsync(linha, indice => _server.EditMyMessageAsync(indice, texto), "Não consegui trocar a frase."))
            MyMessageBox.Clear();
    }

    /// <summary>
    /// The first click arms the line picked; only a second click on that same line deletes it. A
    /// click with another line picked moves the arm there instead of deleting.
    /// </summary>
    private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
    {
        if (_currentUser?.HasAppAccess != true || AcervoOcupado) return;
        if (MyMessagesList.SelectedItem is not DetalheMensagem linha)
        {
            MostrarAvisoDoAcervo("Marca na lista a frase que quer apagar.");
            return;
        }
        if (!MesmaLinha(linha, _apagarArmado))
        {
            DesarmarConfirmacaoDeApagar();
            linha.ApagarArmado = true;
            _apagarArmado = linha;
            MostrarAvisoDoAcervo($"Clica em APAGAR A MARCADA de novo para apagar \"{linha.Texto}\".");
            return;
        }
        await MexerNoAcervoAsync(linha, indice => _server.DeleteMyMessageAsync(indice), "Não consegui apagar a frase.");
    }

    /// <summary>
    /// One change to my phrases, with the collection locked until the central answers. A change
    /// to a line first finds where that line is now and stops if it is gone or ambiguous. What the
    /// central returns becomes the list. Any attempt drops an armed delete. True when the central
    /// took it.
    /// </summary>
    private async Task<bool> MexerNoAcervoAsync(DetalheMensagem? linha, Func<int, Task<MessageRecord>> pedido, string falha)
    {
        if (_currentUser?.HasAppAccess != true || AcervoOcupado) return false;
        AcervoOcupado = true;
        UpdateMessageComposerState();
        var feito = false;
        try
        {
            var indice = linha is null ? -1 : await ConferirIndiceAsync(linha);
            if (linha is not null && indice < 0)
            {
                MostrarAvisoDoAcervo("Essa frase mudou enquanto isso. Marca de novo na lista e tenta outra vez.", erro: true);
            }
            else
            {
                var acervo = await pedido(indice);
                // Desarma antes de refazer a lista: com frase repetida, o arme passaria para a gêmea.
                DesarmarConfirmacaoDeApagar();
                MostrarAvisoDoAcervo("");
                AplicarAcervo(acervo);
                feito = true;
            }
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (LimiteException limite)
        {
            AguardarLimite(limite);
            MostrarAvisoDoAcervo(falha + " " + FraseDoErro(limite), erro: true);
        }
        catch (Exception ex)
        {
            Log("Acervo: " + falha + " " + ex.Message);
            MostrarAvisoDoAcervo(falha + " " + FraseDoErro(ex), erro: true);
        }
        finally
        {
            DesarmarConfirmacaoDeApagar();
            AcervoOcupado = false;
            UpdateMessageComposerState();
        }

        if (feito)
        {
            // A contagem de prontas vem do Heimdall: ele relê o acervo novo.
            _heimdallPrecisaAtualizar = true;
            await LoadHeimdallAsync();
        }
        return feito;
    }
}
