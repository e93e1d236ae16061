/*
 * Updates the main window's controls from the current session and keeps them in step with the
 * server. UpdateUi switches between a signed-out layout and a signed-in layout driven by the
 * user's access, overdue, blocked and admin flags. AtualizarCoroa and AtualizarQuilha repaint the
 * header pills and the status strip from the same user plus the server state. MostrarTrilha and
 * AjustarTamanhoMinimo tie the admin column to the window's minimum size. The async loaders fetch
 * stats, presence, participants, admin lists and the user's message collection from _server, write
 * the results into controls, and log failures instead of throwing. Lists are rebound by setting
 * ItemsSource to null first, and the selection or the text being typed is saved before and
 * restored after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using PrileZo.Models;
using PrileZo.Services;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using ListBox = System.Windows.Controls.ListBox;
using RadioButton = System.Windows.Controls.RadioButton;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using Cursors = System.Windows.Input.Cursors;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Rectangle = System.Windows.Shapes.Rectangle;
using TabControl = System.Windows.Controls.TabControl;

namespace PrileZo;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole visible state from _currentUser. The null branch resets every counter,
    /// hides all admin navigation and returns early, so nothing after it runs without a user.
    /// </summary>
    private void UpdateUi()
    {
        if (_currentUser is null)
        {
            // Clearing _historyViewActive here stops the signed-in branch from reopening ChatCard
            // because of a flag left over from an earlier session.
            _historyViewActive = false;
            MostrarTrilha(false);
            SessionInfoText.Text = "Nenhuma conta conectada.";
            EscreverApoio("Clica em CONECTAR KICK para entrar.");
            NetworkStatusText.Text = "DESCONECTADO";
            NetworkStatusText.Foreground = Pincel("SangueHi");
            DashboardConnectionStateText.Text = "OFFLINE";
            DashboardConnectionStateText.Foreground = Pincel("SangueHi");
            DashboardConnectionDetailText.Text = "DESCONECTADO";
            FooterConnectionText.Text = "   Aguardando conexão.   ";
            AccountsStatusText.Text = "Recebe: não conectada • Envia: não conectada";

            LinkSenderButton.Content = "VINCULAR CONTA DE ENVIO";
            LinkSenderButton.IsEnabled = false;

            AdminArea.IsEnabled = false;
            AdminAccessText.Text = "Acesso ADM bloqueado";
            MyMessageBox.IsEnabled = false;
            ConsentCheck.IsEnabled = false;
            AppPresenceButton.Visibility = Visibility.Collapsed;
            MessageAccessText.Text = "Faça login";
            _paradoPelaPessoa = false;

            WelcomeUserText.Text = "USUÁRIO";
            OnlineChannelsText.Text = "0";
            OfflineChannelsText.Text = "0";
            OpenAccountsText.Text = "0";
            DashboardChannelsCountText.Text = "0";
            AdminNavSection.Visibility = Visibility.Collapsed;
            AdminAreaNavButton.Visibility = Visibility.Collapsed;
            ConsentCheck.Visibility = Visibility.Collapsed;
            AtualizarEstadoDoAcervo();
            UsersNavButton.Visibility = Visibility.Collapsed;
            AdminMessagesTabButton.Visibility = Visibility.Collapsed;
            HistoryNavButton.Visibility = Visibility.Collapsed;
            DashboardHistoryButton.Visibility = Visibility.Collapsed;
            AdminMessagesCard.Visibility = Visibility.Collapsed;
            SubscriptionBlockCard.Visibility = Visibility.Collapsed;

            // The plain offline texts set above are written first; this block overwrites them in
            // amber whenever a saved session is waiting on the central.
            if (_sessaoAguardandoCentral)
            {
                // Ela não expirou — a Central caiu ou invalidou o token.
                // Não volta pro formulário: mostra que a sessão está guardada e segue tentando.
                var semInternet = !NetworkInterface.GetIsNetworkAvailable();
                SessionInfoText.Text = "Sua sessão está guardada.";
                EscreverApoio(semInternet
                    ? "Sua sessão está guardada. Quando a internet voltar, entro sozinho."
                    : "Sua sessão está guardada. Tento de novo a cada 10 segundos.");
                NetworkStatusText.Text = semInternet ? "SEM INTERNET" : "CENTRAL FORA DO AR";
                NetworkStatusText.Foreground = Pincel("Ambar");
                DashboardConnectionStateText.Text = NetworkStatusText.Text;
                DashboardConnectionStateText.Foreground = Pincel("Ambar");
                DashboardConnectionDetailText.Text = "SESSÃO GUARDADA";
                FooterConnectionText.Text = "   Sessão guardada. Aguardando a central.   ";
                MessageAccessText.Text = "Aguardando a central";
            }

            // The toggle buttons are refreshed and the dashboard is shown in both signed-out
            // cases, waiting on the central or not.
            RefreshAutomationToggleButtons();
            ShowDashboard();
            return;
        }

        _primeiraTentativaDaSessao = false;

        var receiverName = ReceiverName(_currentUser);
        // Both the local authentication flag and a linked sender account are needed. A linked but
        // unauthenticated sender gets "(aguardando autenticação)" and the AUTENTICAR label.
        var hasSender = _senderAuthenticated && _currentUser.HasSenderAccount;
        WelcomeUserText.Text = string.IsNullOrWhiteSpace(receiverName) ? "USUÁRIO" : receiverName.ToUpperInvariant();

        var access = _currentUser.HasAppAccess;
        var overdue = _currentUser.SubscriptionOverdue;
        var bloqueioJaMostrado = SubscriptionBlockCard.Visibility == Visibility.Visible;
        // Access takes priority over the other states, then overdue, and everything else is amber.
        // For example, access=false with overdue=false gives amber with "PENDENTE" in the status
        // texts below.
        var badgeColor = access ? Pincel("Aurora") :
            overdue ? Pincel("SangueHi") : Pincel("Ambar");
        var blocked = _currentUser.Blocked;

        SessionInfoText.Text = $"{receiverName} • {_currentUser.RoleName} • {TextoDoPlano(_currentUser)}";
        AccountsStatusText.Text = "Recebe: @" + receiverName + " • Envia: " +
                                  (_currentUser.HasSenderAccount
                                      ? "@" + _currentUser.SenderKickName + (hasSender ? " (ativa)" : " (aguardando autenticação)")
                                      : "não vinculada");

        LinkSenderButton.Content = hasSender ? "CONTA DE ENVIO ATIVA" :
            _currentUser.HasSenderAccount ? "AUTENTICAR CONTA DE ENVIO" : "VINCULAR CONTA DE ENVIO";
        // The button is enabled only for a "receiver" session, compared without regard to case,
        // that has no active sender yet.
        LinkSenderButton.IsEnabled = !hasSender &&
            string.Equals(_accountType, "receiver", StringComparison.OrdinalIgnoreCase);

        // With access, the order is exempt, then grace, then expiring soon, then a known due date,
        // then an empty string. Without access, the order is blocked, then overdue, then waiting
        // for approval. For example, no access with Blocked=true gives the ADM message even if the
        // account is also overdue.
        EscreverApoio(access
            ? _currentUser.IsSubscriptionExempt ? "Sem vencimento."
            : _currentUser.EmCarencia ? AvisoDeCarencia(_currentUser) :
            _currentUser.Vencendo ? AvisoDeVencimento(_currentUser) :
            _currentUser.VenceEmTexto.Length > 0 ? $"Seu plano vence em {_currentUser.VenceEmTexto}." : ""
            : blocked ? "Sua conta foi bloqueada. Fala com o ADM."
            : overdue ? "Sua assinatura venceu. Renova e o ADM libera; deixa o app aberto."
            : "Aguardando o ADM liberar.");

        // This runs after the first EscreverApoio, so when the session itself is close to expiring
        // its notice is written last.
        if (access && SessaoVencendo && SessaoVenceEm is { } venceEm)
            EscreverApoio($"Sua sessão vence em {venceEm.ToLocalTime():dd/MM}. " +
                          "Clica em CONECTAR KICK quando não estiver ao vivo pra renovar.");

        NetworkStatusText.Text = access ? "ONLINE" : blocked ? "BLOQUEADA" :
            overdue ? "VENCIDA" : "PENDENTE";
        NetworkStatusText.Foreground = badgeColor;
        DashboardConnectionStateText.Text = access ? "ONLINE" : blocked ? "BLOQUEADA" :
            overdue ? "VENCIDA" : "PENDENTE";
        DashboardConnectionStateText.Foreground = badgeColor;
        DashboardConnectionDetailText.Text = access ? "CONECTADO" : blocked ? "FALA COM O ADM" :
            overdue ? "ASSINATURA VENCIDA" : "AGUARDANDO APROVAÇÃO";
        FooterConnectionText.Text = access ? "   Conectado aos nove reinos.   " :
            blocked ? "   Conta bloqueada. Fala com o ADM.   " :
            overdue ? "   Assinatura vencida. Seu canal saiu da rede.   " :
            "   Aguardando aprovação.   ";

        // The card shows only for overdue accounts that are not blocked. A blocked account that is
        // also overdue sees "BLOQUEADA" but no block card.
        SubscriptionBlockCard.Visibility = overdue && !blocked ? Visibility.Visible : Visibility.Collapsed;

        // PedirChavePix is called for any unblocked account that is overdue, in grace, or close to
        // its due date, on every UpdateUi pass that meets the condition.
        if (!blocked && (overdue || _currentUser.EmCarencia || _currentUser.Vencendo))
            PedirChavePix();

        PreencherCardDeAssinatura(_currentUser);

        if (overdue)
        {
            StopAutomationInternal();
            DashboardCard.Visibility = Visibility.Collapsed;
            ChatCard.Visibility = Visibility.Collapsed;
            UsersCard.Visibility = Visibility.Collapsed;
            MessagesCard.Visibility = Visibility.Collapsed;
            AdminMessagesCard.Visibility = Visibility.Collapsed;
            AutomationCard.Visibility = Visibility.Collapsed;
        }
        else if (bloqueioJaMostrado)
        {
            ShowDashboard();
        }

        var admin = IsAdmin();

        AdminNavSection.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        AdminAreaNavButton.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        DashboardHistoryButton.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        AppPresenceButton.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        AppPresenceButton.IsEnabled = admin;

        // Quem não é do ADM não vê os cartões do ADM.
        if (!admin)
        {
            UsersCard.Visibility = Visibility.Collapsed;
            ChatCard.Visibility = Visibility.Collapsed;
            AdminMessagesCard.Visibility = Visibility.Collapsed;
        }

        MostrarTrilha(admin);

        var abasDoAdm = admin ? Visibility.Visible : Visibility.Collapsed;
        UsersNavButton.Visibility = abasDoAdm;
        AdminMessagesTabButton.Visibility = abasDoAdm;
        HistoryNavButton.Visibility = abasDoAdm;

        // The key has the form "True|False". It is compared with _papelDesenhado so the layout is
        // rearranged only when the admin/access pair changes and the dashboard is not already
        // visible. _papelDesenhado is updated even when ShowDashboard is skipped, so a skipped
        // rearrangement is not retried for the same pair.
        var papel = $"{admin}|{access}";
        // Só arma a visão quando a trilha realmente mudou.
        if (_papelDesenhado != papel && DashboardCard.Visibility != Visibility.Visible)
        {
            _papelDesenhado = papel;
            // Se alguém está no bloqueio, nos recados ou no registro, a tela não é arrumada por baixo.
            if (SubscriptionBlockCard.Visibility != Visibility.Visible
                && AdminMessagesCard.Visibility != Visibility.Visible
                && !_historyViewActive)
                ShowDashboard();
        }

        // The box is always read-only here. Its text is replaced only when a sender account
        // exists; otherwise the previous text stays.
        AutomationChannelBox.IsReadOnly = true;
        if (_currentUser.HasSenderAccount)
            AutomationChannelBox.Text = _currentUser.SenderKickName;

        MessagesTipText.Text =
            $"Cada frase tem entre {MinMessageLength} e {MaxMessageLength} caracteres.";

        AtualizarEstadoDoAcervo();
        var exigeCiencia = access;
        // The consent check is enabled and shown only when the account has app access and an
        // active sender; otherwise it is disabled and collapsed together.
        ConsentCheck.IsEnabled = exigeCiencia && hasSender;
        ConsentCheck.Visibility = exigeCiencia && hasSender ? Visibility.Visible : Visibility.Collapsed;
        ConsentText.Text = TextoDoTermo(_currentUser);
        RefreshAutomationToggleButtons();
        ParticipantPermissionText.Text = admin
            ? "Usuários aprovados aparecem automaticamente. ADM/OWNER pode gerenciar a lista."
            : "Usuários aprovados aparecem automaticamente. Somente ADM/OWNER pode adicionar ou remover.";

        AdminArea.IsEnabled = admin;
        AdminAccessText.Text = admin ? "Painel ADM liberado" : "Somente OWNER / ADM";
        var canPersonal = access;
        MyMessageBox.IsEnabled = canPersonal;
        UpdateMessageComposerState();
        MessageAccessText.Text = canPersonal
            ? "Minhas mensagens"
            : "Aguardando aprovação";

        if (admin && access && !overdue && _historyViewActive)
            ShowSingleCard(ChatCard);
    }

    /// <summary>
    /// Width 245 opens the side column and width 0 removes it. Hiding the column also closes the
    /// admin layer if it is open. The larger minimum size applies only when the column is shown and
    /// the layer is open.
    /// </summary>
    private void MostrarTrilha(bool mostrar)
    {
        ColunaTrilha.Width = mostrar ? new GridLength(245) : new GridLength(0);
        Trilha.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
        if (!mostrar && _camadaAdmAberta)
            FecharCamadaAdm();

        AjustarTamanhoMinimo(mostrar && _camadaAdmAberta);
    }

    /// <summary>
    /// These are the minimum window sizes: the base pair for normal use and the admin pair for the
    /// wider layout.
    /// </summary>
    private const double MinWidthBase = 900, MinWidthAdmin = 1180;
    private const double MinHeightBase = 600, MinHeightAdmin = 760;

    /// <summary>
    /// For example, a normal window at 1000x700 with admin=true gets minimums of 1180x760 and grows
    /// to that size. Switching back to the base minimums leaves it at 1180x760. When the window is
    /// maximized or minimized, only MinWidth and MinHeight change.
    /// </summary>
    private void AjustarTamanhoMinimo(bool admin)
    {
        var larguraMinima = admin ? MinWidthAdmin : MinWidthBase;
        var alturaMinima = admin ? MinHeightAdmin : MinHeightBase;
        MinWidth = larguraMinima;
        MinHeight = alturaMinima;

        // Fora do estado normal não há o que crescer. No normal a janela só cresce até caber,
        // nunca encolhe o tamanho que a pessoa escolheu.
        if (WindowState != WindowState.Normal)
        {
            return;
        }

        if (Width < larguraMinima)
            Width = larguraMinima;
        if (Height < alturaMinima)
            Height = alturaMinima;
    }

    /// <summary>
    /// Reavalia a coroa: papel e plano da conta. E repinta a quilha pelo mesmo caminho.
    /// </summary>
    private void AtualizarCoroa()
    {
        var usuario = _currentUser;
        // Com sessão guardada para restaurar, o botão de login fica oculto até o restore terminar.
        var restaurandoSessao = _restaurandoSessao && !string.IsNullOrWhiteSpace(_server.SessionToken);
        var semUsuario = usuario is null && !_sessaoAguardandoCentral && !restaurandoSessao;
        LoginButton.Visibility = semUsuario ? Visibility.Visible : Visibility.Collapsed;
        // The button can be visible but disabled while a Kick wait is pending; it is enabled only
        // when _esperandoKick is Nenhuma.
        LoginButton.IsEnabled = _esperandoKick == EsperaDaKick.Nenhuma;
        // The version pill is written here and written again by AtualizarQuilha, which is called
        // on both paths below.
        PastilhaVersaoText.Text = "v" + VersaoInstalada() + " · produção";

        if (usuario is null)
        {
            PastilhaPapel.Visibility = Visibility.Collapsed;
            PastilhaPlano.Visibility = Visibility.Collapsed;
            AtualizarQuilha();
            return;
        }

        // Only Owner and Admin roles get the role pill. The plan pill is hidden for them even when
        // a plan name exists.
        var admin = usuario.Role is UserRole.Owner or UserRole.Admin;
        PastilhaPapel.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        PastilhaPapelText.Text = usuario.RoleName;

        var plan = usuario.PastilhaDoPlano;
        PastilhaPlano.Visibility = plan.Length > 0 && !admin ? Visibility.Visible : Visibility.Collapsed;
        PastilhaPlanoText.Text = plan;

        // O ponto do plano acompanha o estado da conta: verde no ciclo em dia, âmbar em
        // carência ou perto de vencer, sangue quando venceu ou foi bloqueado.
        PontoDoPlano.Style = (Style)FindResource(usuario.Blocked || usuario.SubscriptionOverdue
            ? "PontoSangue" : usuario.EmCarencia || usuario.Vencendo ? "PontoAmbar" : "Ponto");
        AtualizarQuilha();
    }

    /// <summary>O estado do servidor pra faixa da quilha: a sessão da conta é outra coisa.</summary>
    private string ServidorNaQuilha() => _servidorOk is null
        ? "servidor: conferindo"
        : _servidorOk == true ? "servidor ok" : "servidor fora do ar";

    /// <summary>
    /// The early return guards against the strip's version text not being set yet. The later
    /// elements are null-checked one by one where the code checks them.
    /// </summary>
    private void AtualizarQuilha()
    {
        if (QuilhaVersaoText is null) return;

        QuilhaVersaoText.Text = "v" + VersaoInstalada();
        QuilhaServidorText.Text = ServidorNaQuilha();
        // Amber is used only when _servidorOk is false. The unknown (null) and ok states both use
        // Ink5.
        QuilhaServidorText.Foreground = Pincel(_servidorOk == false ? "Ambar" : "Ink5");

        var ambiente = "produção";
        if (QuilhaAmbienteText is not null) QuilhaAmbienteText.Text = ambiente;
        if (PastilhaVersaoText is not null)
            PastilhaVersaoText.Text = "v" + VersaoInstalada() + " · " + ambiente;

        // This is a three-state dot: hollow while the server is unchecked (null), aurora when it
        // is ok, and amber when it is down.
        if (PastilhaVersaoPonto is not null)
            PastilhaVersaoPonto.Style = (Style)FindResource(
                _servidorOk is null ? "PontoVazado" : _servidorOk == true ? "PontoAurora" : "PontoAmbar");

        // Os separadores acompanham os textos: o separador não fica solto quando o texto está vazio.
        if (QuilhaMinutosSep is not null && QuilhaMinutosDeFala is not null)
            Segmento(QuilhaMinutosSep, QuilhaMinutosDeFala, MinutosDeFalaNaQuilha());
        // The last send is shown as HH:mm of _ultimoEnvioEm. When it is null, the empty string
        // collapses both the text and its separator.
        Segmento(QuilhaEnvioSep, QuilhaEnvioText,
            _ultimoEnvioEm is { } enviado ? $"último envio {enviado:HH:mm}" : "");
        // Quantas contas conectadas estão no ar neste servidor.
        Segmento(QuilhaRedeSep, QuilhaRedeText, _contasNaRede switch
        {
            1 => "1 conta na rede",
            > 1 => $"{_contasNaRede} contas na rede",
            _ => ""
        });

        // With no user, the plan segment and its separator are collapsed.
        Segmento(QuilhaPlanoSep, QuilhaPlanoText,
            _currentUser is { } u ? PlanoNaQuilha(u) : "");
    }

    /// <summary>Texto da faixa de estado da conta.</summary>
    private static string PlanoNaQuilha(VikingUser u)
    {
        // Exempt accounts and accounts without a plan name show only the role name, so the plan
        // logic below never runs for them.
        if (u.IsSubscriptionExempt || u.NomeDoPlano.Length == 0) return u.RoleName;
        var plano = u.NomeDoPlano;

        // An overdue account shows its short due date when one exists and otherwise shows the word
        // "vencida".
        if (u.SubscriptionOverdue)
            return u.VenceEmCurto.Length > 0 ? $"{plano} · venceu {u.VenceEmCurto}" : plano + " · vencida";

        if (u.EmCarencia)
        {
            // The grace end value is trimmed and cut to its first five characters. A ten-character
            // value keeps five, and shorter values stay whole.
            var carenciaAte = (u.AssinaturaCarenciaAte ?? "").Trim();
            return carenciaAte.Length > 0 ? plano + " · renova até " + carenciaAte.Substring(0, Math.Min(5, carenciaAte.Length))
                : plano + " · venceu";
        }

        // DiasRestantes chooses the wording: 3 gives "vence em 3 dias", 1 gives "vence amanhã",
        // and 0 or a negative number gives "vence hoje".
        if (u.DiasRestantes is { } dias)
            return dias > 1 ? $"{plano} · vence em {dias} dias" : dias == 1 ? plano + " · vence amanhã"
                : plano + " · vence hoje";
        // With no day count, the short due date is used when present and otherwise just the plan
        // name.
        return u.VenceEmCurto.Length > 0 ? $"{plano} · vence {u.VenceEmCurto}" : plano;
    }

    /// <summary>Acende um pedaço da quilha e o separador que o divide do pedaço de cima.</summary>
    private static void Segmento(Rectangle separador, TextBlock texto, string valor)
    {
        // An empty value collapses both the text and its separator, and any non-empty value shows
        // both. The text is written in either case.
        var v = valor.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        separador.Visibility = v;
        texto.Visibility = v;
        texto.Text = valor;
    }

    private async Task LoadDashboardStatsAsync()
    {
        // O painel só é pedido para quem tem acesso ao app.
        if (_currentUser?.HasAppAccess != true) return;
        try
        {
            // On any failure the counters keep their previous values and only a "Dashboard:" log
            // line is written.
            var stats = await _server.DashboardStatsAsync();
            OnlineChannelsText.Text = stats.OnlineChannels.ToString();
            OfflineChannelsText.Text = stats.OfflineChannels.ToString();
            OpenAccountsText.Text = stats.OpenAccounts.ToString();
            // The dashboard channel count repeats the online count.
            DashboardChannelsCountText.Text = stats.OnlineChannels.ToString();
        }
        catch (Exception ex) { Log("Dashboard: " + ex.Message); }
    }

    /// <summary>
    /// Every exception is caught inside because this is an async void event handler, where an
    /// escaping exception would reach the dispatcher instead of a caller.
    /// </summary>
    private async void ShowAppPresence_Click(object sender, RoutedEventArgs e)
    {
        if (!IsAdmin()) return;

        try
        {
            var presence = await _server.AppPresenceAsync();
            // Users are split on AppOpen. The tab headers use the server's OpenAccounts and
            // ClosedAccounts counts, not the sizes of these lists.
            var open = presence.Users.Where(item => item.AppOpen).ToList();
            var closed = presence.Users.Where(item => !item.AppOpen).ToList();

            var tabStyle = (Style)FindResource(typeof(TabItem));
            var tabs = new TabControl
            {
                Margin = new Thickness(0, 12, 0, 0),
                Style = (Style)FindResource(typeof(TabControl))
            };
            tabs.Items.Add(new TabItem
            {
                Header = $"ABERTOS ({presence.OpenAccounts})",
                Style = tabStyle,
                Content = BuildPresenceList(open)
            });
            tabs.Items.Add(new TabItem
            {
                Header = $"FECHADOS ({presence.ClosedAccounts})",
                Style = tabStyle,
                Content = BuildPresenceList(closed)
            });

            // The header and hint rows size to their content, and the tabs take the remaining
            // star-sized height.
            var panel = new Grid
            {
                Margin = new Thickness(18),
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                }
            };
            var header = new TextBlock
            {
                Text = $"CANAIS COM O APP ABERTO / FECHADO  •  TOTAL {presence.TotalAccounts}",
                Style = (Style)FindResource("Titulo")
            };
            Grid.SetRow(header, 0);
            panel.Children.Add(header);

            var hint = new TextBlock
            {
                Text = $"Atualização em tempo quase real ({presence.PresenceWindowSeconds}s de tolerância).",
                Margin = new Thickness(0, 5, 0, 0),
                Style = (Style)FindResource("Corpo")
            };
            Grid.SetRow(hint, 1);
            panel.Children.Add(hint);

            Grid.SetRow(tabs, 2);
            panel.Children.Add(tabs);

            // The dialog is owned by this window and centered on it. ShowDialog blocks this
            // handler until the dialog is closed.
            var janela = new Window
            {
                Title = "Asgard Chat • Presença no aplicativo",
                Width = 720,
                Height = 520,
                MinWidth = 580,
                MinHeight = 420,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Style = (Style)FindResource("JanelaBasalto"),
                Content = panel
            };
            janela.ShowDialog();
        }
        catch (SessaoVencidaException)
        {
            // An expired session ends the local session. Any other error is logged and reported
            // through MostrarAvisoDoAdm.
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (Exception ex)
        {
            Log($"Presença do app: {ex.Message}");
            MostrarAvisoDoAdm($"Não consegui carregar quem está com o app aberto. {ex.Message}",
                true, false);
        }
    }

    /// <summary>
    /// _authorizedChannels is cleared only after the fetch returns, so a failed call leaves the
    /// previous list and UI untouched.
    /// </summary>
    private async Task LoadParticipantsAsync()
    {
        try
        {
            var approved = await _server.ParticipantsAsync();
            _authorizedChannels.Clear();
            foreach (var user in approved)
            {
                // The first non-null value among ChannelSlug, AuthorizedChannelSlug and Name is
                // trimmed of spaces and then slashes. For example, " /canal/ " becomes "canal".
                var slug = (user.ChannelSlug ?? user.AuthorizedChannelSlug ?? user.Name ?? "").Trim().Trim('/');
                // Duplicates are dropped without regard to case: "Canal" and "canal" give one
                // entry, keeping the spelling seen first. Blank slugs are skipped.
                if (!string.IsNullOrWhiteSpace(slug) && !_authorizedChannels.Any(x => string.Equals(x, slug, StringComparison.OrdinalIgnoreCase)))
                    _authorizedChannels.Add(slug);
            }

            RefreshAuthorizedChannelsUi();
            Log($"Participantes para automação: {_authorizedChannels.Count} canal(is).");
        }
        catch (Exception ex)
        {
            Log($"Participantes: {ex.Message}");
        }
    }

    /// <summary>
    /// Recarrega as listas de pendentes e de usuários e, depois das duas, reavalia os botões do ADM.
    /// </summary>
    private async Task RecarregarListasDoAdmAsync()
    {
        // The pending list and the user list load one after the other. AtualizarBotoesDoAdm runs
        // once more after both, even though each loader also calls it.
        if (!IsAdmin()) return;
        await LoadPendingAsync();
        await LoadUsersAsync();
        AtualizarBotoesDoAdm();
    }

    private async Task LoadPendingAsync()
    {
        if (!IsAdmin()) return;
        try
        {
            var pending = await _server.PendingAsync();
            AplicarLista(PendingList, pending);
            AtualizarBotoesDoAdm();
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (Exception ex)
        {
            Log("Pendentes: " + ex.Message);
        }
    }

    private async Task LoadUsersAsync()
    {
        if (!IsAdmin()) return;
        try
        {
            var users = await _server.UsersAsync();
            AplicarLista(UsersList, users);
            AtualizarBotoesDoAdm();
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (Exception ex)
        {
            Log("Usuários: " + ex.Message);
        }
    }

    // Reconstruir o ItemsSource apaga a seleção atual. O item que voltou do servidor é outro
    // objeto com os mesmos dados, então a seleção é remarcada pelo id do usuário, não por referência.
    private static void AplicarLista(ListBox lista, List<VikingUser> novos)
    {
        // The selected user's KickUserId is kept, or 0 when nothing is selected. Zero means there
        // is no selection to restore.
        var marcado = (lista.SelectedItem as VikingUser)?.KickUserId ?? 0L;
        // Setting null first forces a rebind even if the same list instance comes back.
        lista.ItemsSource = null;
        lista.ItemsSource = novos;
        // If the id is no longer in the new list, FirstOrDefault returns null and the selection
        // stays cleared.
        if (marcado > 0)
            lista.SelectedItem = novos.FirstOrDefault(u => u.KickUserId == marcado);
    }

    private async Task LoadMessagesAsync()
    {
        // Só quem tem acesso ao app tem "minhas mensagens".
        if (_currentUser?.HasAppAccess != true) return;

        try
        {
            // Recarregar o acervo refaz a lista: a seleção e o texto em digitação são guardados
            // e devolvidos depois.
            var mine = await _server.MyMessageAsync();
            // Text, caret and selected index are read after the await but before AplicarAcervo, so
            // anything typed while the request was in flight is kept too.
            var escrevendo = MyMessageBox.Text;
            var cursor = MyMessageBox.CaretIndex;
            var selecionado = MyMessagesList.SelectedIndex;
            var linhas = AplicarAcervo(mine);
            MessageAccessText.Text = "Minhas mensagens";
            // The selection is restored by position, not by identity, and only if that index still
            // exists in the new lines.
            if (selecionado >= 0 && selecionado < linhas.Count)
                MyMessagesList.SelectedIndex = selecionado;
            if (!string.IsNullOrEmpty(escrevendo))
            {
                MyMessageBox.Text = escrevendo;
                // The caret is clamped to the text length so restoring it cannot go past the end.
                MyMessageBox.CaretIndex = Math.Min(cursor, escrevendo.Length);
            }
            // LoadHeimdallAsync(false) runs only after a successful reload; a failure above skips
            // it and is only logged.
            await LoadHeimdallAsync(false);
        }
        catch (Exception ex)
        {
            Log("Mensagens: " + ex.Message);
        }
    }

    /// <summary>
    /// A lista nasce do acervo carregado do servidor. Devolve as linhas exibidas.
    /// </summary>
    private List<DetalheMensagem> AplicarAcervo(MessageRecord registro)
    {
        // _meuAcervo keeps the record that AtualizarResumoDoAcervo reads later, so it must be set
        // before AtualizarEstadoDoAcervo runs below.
        _meuAcervo = registro;
        var linhas = registro.Linhas();
        // ReconciliarApagarArmado receives the new lines before they are bound to the list.
        ReconciliarApagarArmado(linhas);

        // Zerar antes força a lista a se redesenhar.
        MyMessagesList.ItemsSource = null;
        MyMessagesList.ItemsSource = linhas;
        AtualizarEstadoDoAcervo();
        return linhas;
    }

    private void AtualizarResumoDoAcervo()
    {
        if (AcervoResumoText is null)
            return;

        // Without app access or a loaded collection, the summary is cleared instead of showing
        // stale numbers.
        if (_currentUser?.HasAppAccess != true || _meuAcervo is null)
        {
            AcervoResumoText.Text = "";
            return;
        }

        var linhas = _meuAcervo.Linhas().Count;
        if (linhas == 0)
        {
            AcervoResumoText.Text = "Nenhuma frase salva ainda.";
            return;
        }

        // The ready count is clamped to the range 0 to the line count. With 5 lines,
        // MensagensValidas returning 7 gives 5 ready and 0 to fix, and returning -1 gives 0 ready
        // and 5 to fix.
        var validas = Math.Min(linhas, Math.Max(0, MensagensValidas()));
        var paraCorrigir = linhas - validas;
        // Singular and plural forms are chosen per count. For example, 3 lines with 2 valid read
        // "3 salvas · 2 prontas · 1 para corrigir", and the last part is left out when nothing
        // needs fixing.
        var texto = linhas == 1 ? "1 salva" : $"{linhas} salvas";
        texto += validas == 1 ? " · 1 pronta" : $" · {validas} prontas";
        if (paraCorrigir > 0)
            texto += paraCorrigir == 1 ? " · 1 para corrigir" : $" · {paraCorrigir} para corrigir";

        AcervoResumoText.Text = texto;
    }
}
