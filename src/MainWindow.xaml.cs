/*
 * Runs the account side of the main window. It signs in to KICK with OAuth and PKCE through a
 * local redirect listener, links a secondary sender account through an isolated popup, sends the
 * access request form, refreshes the session on a timer or on demand, and drives the Conta menu.
 * Both OAuth flows share _esperandoKick as a one-at-a-time guard, and every exit path resets it.
 * They also write _server.SessionToken before anything that needs a session runs.
 * RefreshSessionStateAsync compares the user before and after each server read, and uses the
 * change to decide what to reload and which notice to give.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using PrileZo.Data;
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Async void click handler for the main login. The guard makes a second click, or a click
        /// while a sender link is pending, do nothing until the current flow ends.
        /// </summary>
        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            if (_esperandoKick != EsperaDaKick.Nenhuma) return;
            _esperandoKick = EsperaDaKick.Login;
            MostrarAvisoDoStatus("", erro: true);
            AplicarEstado();
            try
            {
                // BaseUrl is copied from the config on every attempt, so a server URL changed in
                // the settings is used by the next login.
                _server.BaseUrl = _config.ServerUrl;
                var cfg = await _server.PublicConfigAsync();
                // A successful public-config call is proof the server is reachable, so any earlier
                // offline state is cleared here.
                SetInternetAvailability(true, "");
                if (string.IsNullOrWhiteSpace(cfg.ClientId))
                {
                    MostrarAvisoDoStatus("A central está sem configuração. Avisa o suporte.", erro: true);
                    Log("Login: a central respondeu sem KICK_CLIENT_ID.");
                    // This early return happens inside try, so no catch block runs. The flag
                    // therefore has to be reset here by hand.
                    _esperandoKick = EsperaDaKick.Nenhuma; AplicarEstado();
                    return;
                }
                // Only the S256 challenge goes into the URL. The verifier stays in memory and is
                // sent only at the code exchange, so it must survive until then.
                var verifier = Pkce.Verifier(); var state = Pkce.State(); var challenge = Pkce.Challenge(verifier);
                // The parameters are joined by hand, and each value is escaped with
                // Uri.EscapeDataString. AuthorizationEndpoint is used as it comes and gets "?"
                // appended, so it must not carry a query string of its own.
                var authorize = cfg.AuthorizationEndpoint + "?response_type=code&client_id=" + Uri.EscapeDataString(cfg.ClientId)
                    + "&redirect_uri=" + Uri.EscapeDataString(cfg.RedirectUri) + "&scope=" + Uri.EscapeDataString(cfg.Scopes)
                    + "&state=" + Uri.EscapeDataString(state) + "&code_challenge=" + Uri.EscapeDataString(challenge)
                    + "&code_challenge_method=S256";
                // The listener is opened, and ReceberAsync is started, before the browser is
                // launched. This way even a very fast redirect finds something listening. The
                // using block closes the listener on every exit path.
                using var espera = _listener.Abrir(new Uri(cfg.RedirectUri));
                // Até 3 minutos de espera pela volta do login.
                var limite = EsperaDoOAuth();
                // The source cancels itself after the limit. That cancellation reaches the
                // OperationCanceledException branch below, which shows the timeout message.
                using var cancelar = new CancellationTokenSource(limite);
                var aguarda = espera.ReceberAsync(cancelar.Token);
                // UseShellExecute hands the URL to the shell, which opens it in the user's default
                // browser.
                Process.Start(new ProcessStartInfo(authorize) { UseShellExecute = true });
                Log("Página oficial da KICK aberta para login.");
                // The flag is cleared as soon as a callback arrives, before it is checked. A
                // rejected callback therefore still frees the buttons.
                var callback = await aguarda; _esperandoKick = EsperaDaKick.Nenhuma;
                // A provider error becomes an exception. Its text goes to the log, and FraseDoErro
                // turns it into the on-screen sentence.
                if (!string.IsNullOrWhiteSpace(callback.Error)) throw new InvalidOperationException(callback.Error);
                // A state that differs from the value generated above means the callback belongs
                // to another attempt. In that case the code is never exchanged.
                if (callback.State != state) throw new InvalidOperationException("Falha na validação de segurança do login.");
                // The redirect URI sent here must be the same one used in the authorize URL, which
                // is why cfg.RedirectUri is passed again.
                var login = await _server.ExchangeAsync(callback.Code, verifier, cfg.RedirectUri);
                // The token is set before RefreshSessionStateAsync runs. That method
                // returns at once while _server.SessionToken is blank, so swapping these steps
                // would skip the first refresh.
                _server.SessionToken = login.SessionToken;
                _currentUser = login.User;
                _accountType = login.AccountType; _senderAuthenticated = login.SenderAuthenticated;
                // A fresh login replaces any pending no-session notice, such as the timeout hint
                // set in the catch below.
                _recadoSemSessao = null;
                _sessaoSalvaEm = DateTimeOffset.UtcNow;
                // With this flag cleared, the timer tick takes the normal refresh path instead of
                // the full session restore.
                _sessaoAguardandoCentral = false;
                // The session is saved only after the token and the timestamp are set, so the
                // stored copy matches the new login.
                GuardarSessao();
                await RefreshSessionStateAsync(loadData: true, showApprovalMessage: false);
                // The periodic refresh starts only after the first full refresh has loaded the
                // data.
                _sessionRefreshTimer.Start();
                MostrarAvisoDoStatus("", erro: true);
                await DepoisDoLoginAsync(interativo: true);
            }
            catch (OperationCanceledException)
            {
                _esperandoKick = EsperaDaKick.Nenhuma;
                _recadoSemSessao = "Demorou demais. Clica de novo em CONECTAR KICK.";
                var botao = BotaoDaKickNaTela();
                // The button caption is trimmed before it is quoted. For example, " CONECTAR "
                // gives "Clica de novo em CONECTAR.", and a blank caption falls back to the
                // generic sentence.
                MostrarAvisoDoStatus(string.IsNullOrWhiteSpace(botao) ? "Demorou demais. Tenta de novo." : "Demorou demais. Clica de novo em " + botao.Trim() + ".", erro: true);
                Log("Login expirado."); UpdateUi();
            }
            catch (Exception ex)
            {
                _esperandoKick = EsperaDaKick.Nenhuma;
                // Only failures classed as connectivity problems switch the window to offline. Any
                // other error just gets its sentence and a log line.
                if (IsConnectivityFailure(ex)) SetInternetAvailability(false, "Não foi possível acessar a internet ou o servidor do IXVIREN.");
                Log("Erro login: " + ex.Message);
                // O detalhe técnico fica no log; na tela vai a frase do erro.
                MostrarAvisoDoStatus(FraseDoErro(ex, BotaoDaKickNaTela()), erro: true);
                UpdateUi();
            }
        }

        /// <summary>
        /// This is the only place the three-minute wait is set, and both the login flow and the
        /// sender-link flow read it.
        /// </summary>
        private static TimeSpan EsperaDoOAuth() => TimeSpan.FromMinutes(3);

        /// <summary>
        /// Returns true only when the current user ends up with a complete access request. It
        /// returns false at once while a submission is already running or when there is no user. It
        /// returns true without showing the form when the request was already complete. The finally
        /// block always clears _enviandoCadastro.
        /// </summary>
        private async Task<bool> SubmitAccessRequestAsync()
        {
            if (_enviandoCadastro || _currentUser is null) return false;
            if (_currentUser.HasCompleteAccessRequest) return true;

            _enviandoCadastro = true;
            try
            {
                // The form is modal over this window and is prefilled with the receiver name and
                // the approval flag.
                var form = new AccessRequestWindow(ReceiverName(_currentUser), _currentUser.Approved) { Owner = this };
                // ShowDialog returns a nullable bool, and GetValueOrDefault treats null like a
                // cancel.
                if (!form.ShowDialog().GetValueOrDefault())
                {
                    // Fechar a janela sem mandar não é erro nenhum.
                    MostrarAvisoDoStatus("", erro: true);
                    Log("Cadastro fechado sem enviar.");
                    UpdateUi();
                    return false;
                }

                try
                {
                    // The server's answer replaces _currentUser, so the result below reflects what
                    // the server stored, not what was typed.
                    _currentUser = await _server.SubmitAccessRequestAsync(
                        form.FirstName,
                        form.LastName,
                        form.PhoneNumber,
                        form.ReferredBy);

                    MostrarAvisoDoStatus("", erro: true);
                    UpdateUi();
                    Log($"CADASTRO ENVIADO → {_currentUser.FullName} • " +
                        $"Indicado por: {_currentUser.ReferredBy}.");
                    return _currentUser.HasCompleteAccessRequest;
                }
                catch (SessaoVencidaException)
                {
                    // An expired session ends the local session instead of showing a form error.
                    EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
                    return false;
                }
                catch (Exception ex)
                {
                    Log("Cadastro: " + ex.Message);
                    MostrarAvisoDoStatus("Não consegui enviar seu cadastro. " + FraseDoErro(ex, null), erro: true);
                    UpdateUi();
                    return false;
                }
            }
            finally
            {
                _enviandoCadastro = false;
            }
        }

        private static string ReceiverName(VikingUser user)
        {
            // The receiver name is the first non-blank value among ReceiverKickName,
            // ReceiverChannelSlug and AuthorizedChannelSlug, and falls back to Name otherwise. For
            // example, a blank kick name with slug "abc" gives "abc". The ! operators only silence
            // nullable warnings after the blank checks.
            if (!string.IsNullOrWhiteSpace(user.ReceiverKickName)) return user.ReceiverKickName!;
            if (!string.IsNullOrWhiteSpace(user.ReceiverChannelSlug)) return user.ReceiverChannelSlug!;
            if (!string.IsNullOrWhiteSpace(user.AuthorizedChannelSlug)) return user.AuthorizedChannelSlug!;
            return user.Name;
        }

        /// <summary>
        /// Each rejected precondition only writes a log line. Only when all four checks pass does
        /// the shared linking flow start.
        /// </summary>
        private async void LinkSender_Click(object sender, RoutedEventArgs e)
        {
            if (_esperandoKick != EsperaDaKick.Nenhuma) return;
            if (_currentUser is null)
            {
                Log("Vincular conta de envio: ainda não há sessão.");
                return;
            }
            if (_senderAuthenticated)
            {
                Log("Vincular conta de envio: @" + _currentUser.SenderKickName + " já está ativa.");
                return;
            }
            // Quando a sessão já é da própria conta que comenta, não se vincula outra por cima.
            if (!PodeVincularEnvio())
            {
                Log("Vincular conta de envio: esta sessão é da conta que comenta.");
                return;
            }

            await LinkSenderAccountCoreAsync();
        }

        /// <summary>
        /// Runs the same PKCE steps as Login_Click, with three differences. It does not reset
        /// BaseUrl. A missing ClientId is thrown into the general catch. The sign-in page opens in
        /// SecondaryAccountBrowser rather than the default browser. Returns true only when the
        /// server accepted the link.
        /// </summary>
        private async Task<bool> LinkSenderAccountCoreAsync()
        {
            _esperandoKick = EsperaDaKick.Vinculo;
            MostrarAvisoDoStatus("", erro: true);
            AplicarEstado();
            try
            {
                var cfg = await _server.PublicConfigAsync();
                if (string.IsNullOrWhiteSpace(cfg.ClientId))
                    throw new InvalidOperationException("A central está sem configuração. Avisa o suporte.");

                var verifier = Pkce.Verifier();
                var state = Pkce.State();
                var challenge = Pkce.Challenge(verifier);
                var authorize = cfg.AuthorizationEndpoint + "?response_type=code&client_id=" + Uri.EscapeDataString(cfg.ClientId)
                    + "&redirect_uri=" + Uri.EscapeDataString(cfg.RedirectUri)
                    + "&scope=" + Uri.EscapeDataString(cfg.Scopes)
                    + "&state=" + Uri.EscapeDataString(state) + "&code_challenge=" + Uri.EscapeDataString(challenge)
                    + "&code_challenge_method=S256";

                // The listener is opened before the popup, for the same reason as in the login
                // flow.
                using var listener = _listener.Abrir(new Uri(cfg.RedirectUri));
                // Até 3 minutos de espera pela volta da autorização.
                var limite = EsperaDoOAuth();
                using var cancelar = new CancellationTokenSource(limite);
                var aguarda = listener.ReceberAsync(cancelar.Token);
                // The popup's using scope ends when this method returns, whether the link
                // succeeded or failed.
                using var popup = SecondaryAccountBrowser.Open(authorize);
                Log("Popup isolado aberto. Entre somente com a conta secundária de envio.");
                var callback = await aguarda;
                _esperandoKick = EsperaDaKick.Nenhuma;
                if (!string.IsNullOrWhiteSpace(callback.Error)) throw new InvalidOperationException(callback.Error);
                if (callback.State != state) throw new InvalidOperationException("Falha na validação de segurança da conta de envio.");

                // The code is exchanged on the current session, so the server attaches the sender
                // to the account that is already signed in.
                var response = await _server.LinkSenderAccountAsync(callback.Code, verifier, cfg.RedirectUri);
                // sessaoNova has to be computed before _server.SessionToken is overwritten below.
                // Otherwise the new token would always equal the current one and the saved-session
                // clock would never restart.
                var sessaoNova = !string.IsNullOrWhiteSpace(response.SessionToken)
                    && !string.Equals(response.SessionToken, _server.SessionToken, StringComparison.Ordinal);
                // A blank token in the response keeps the existing session, so only a non-empty
                // token replaces it.
                if (!string.IsNullOrWhiteSpace(response.SessionToken))
                    _server.SessionToken = response.SessionToken;
                _currentUser = response.User;
                _accountType = response.AccountType; _senderAuthenticated = response.SenderAuthenticated;
                // Só uma sessão nova reinicia a contagem da sessão guardada.
                if (sessaoNova)
                    _sessaoSalvaEm = DateTimeOffset.UtcNow;
                GuardarSessao();
                // A newly linked sender starts unverified. _loadingConsentState brackets the
                // programmatic uncheck, the same pattern EspelharTermoAsync uses when it mirrors
                // the server.
                _automationConsentVerified = false;
                _loadingConsentState = true; ConsentCheck.IsChecked = false; _loadingConsentState = false;
                // The automation channel box is filled with the name of the sender that was just
                // linked.
                AutomationChannelBox.Text = _currentUser.SenderKickName;
                UpdateUi();
                Log($"CONTA DE ENVIO VINCULADA → @{_currentUser.SenderKickName}. " +
                    $"CONTA RECEPTORA → @{ReceiverName(_currentUser)}.");
                MostrarAvisoDoStatus("", erro: true);
                return true;
            }
            catch (OperationCanceledException)
            {
                _esperandoKick = EsperaDaKick.Nenhuma;
                // Unlike the login timeout, this timeout only logs and does not change the status
                // notice.
                Log("Demorou demais. Clica de novo em VINCULAR CONTA DE ENVIO.");
                UpdateUi();
                return false;
            }
            catch (Exception ex)
            {
                _esperandoKick = EsperaDaKick.Nenhuma;
                Log("Conta de envio: " + ex.Message);
                // A causa aparece em frase normal na caixa de aviso do cabeçalho; o detalhe
                // técnico bruto fica no log.
                MostrarAvisoDoStatus("Não consegui ligar a conta que comenta. " + FraseDoErro(ex, BotaoDaKickNaTela()), erro: true);
                UpdateUi();
                return false;
            }
        }

        /// <summary>
        /// Caixinha para digitar o nome do canal.
        /// </summary>
        private string? ShowChannelNameDialog(string title, string heading, string message, string initialValue)
        {
            // Builds a modal input window in code. It returns the text with surrounding whitespace
            // removed and then every leading and trailing slash removed, or null on cancel. For
            // example, " //canal/ " becomes "canal", while "/ canal /" becomes " canal " because
            // the inner spaces stay.
            var dialog = new Window
            {
                Title = title,
                Width = 470,
                Height = 260,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Style = (Style)FindResource("JanelaBasalto")
            };

            // There are four auto-height rows, in this order: the header with the mark, the
            // message, the text box, and the button row.
            var raiz = new Grid { Margin = new Thickness(20) };
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var cima = new StackPanel { Orientation = Orientation.Horizontal };
            cima.Children.Add(new System.Windows.Shapes.Path
            {
                Style = (Style)FindResource("MarcaPath"),
                Width = (double)FindResource("MarcaSecundaria"),
                Height = (double)FindResource("MarcaSecundaria")
            });
            cima.Children.Add(new TextBlock
            {
                Text = heading,
                Style = (Style)FindResource("Titulo"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            });
            Grid.SetRow(cima, 0);
            raiz.Children.Add(cima);

            var texto = new TextBlock
            {
                Text = message,
                Style = (Style)FindResource("Corpo"),
                Margin = new Thickness(0, 10, 0, 10)
            };
            Grid.SetRow(texto, 1);
            raiz.Children.Add(texto);

            // The whole initial value starts selected, so typing replaces it instead of appending
            // to it.
            var box = new TextBox { Text = initialValue, SelectionStart = 0, SelectionLength = initialValue.Length };
            Grid.SetRow(box, 2);
            raiz.Children.Add(box);

            var linha = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            var cancelar = new Button
            {
                Content = "CANCELAR",
                MinWidth = 110,
                Margin = new Thickness(0, 0, 6, 0),
                Style = (Style)FindResource("BotaoFantasma"),
                IsCancel = true
            };
            var confirmar = new Button
            {
                Content = "CONFIRMAR",
                MinWidth = 110,
                Style = (Style)FindResource("BotaoPrimario"),
                IsDefault = true,
                IsEnabled = !string.IsNullOrWhiteSpace(initialValue)
            };
            box.TextChanged += (_, _) => confirmar.IsEnabled = !string.IsNullOrWhiteSpace(box.Text);
            // The result travels through Tag, because a plain Window has no result property of its
            // own. Setting DialogResult closes the window.
            confirmar.Click += (_, _) =>
            {
                dialog.Tag = box.Text.Trim().Trim('/');
                dialog.DialogResult = true;
            };
            linha.Children.Add(cancelar);
            linha.Children.Add(confirmar);
            Grid.SetRow(linha, 3);
            raiz.Children.Add(linha);

            dialog.Content = raiz;
            box.Focus();
            // Only the confirm handler sets DialogResult to true. Cancel, Esc and the close button
            // all lead to null.
            return dialog.ShowDialog() == true ? dialog.Tag as string : null;
        }

        /// <summary>
        /// Reads the user from the server and replaces _currentUser. It then compares the snapshots
        /// taken beforehand to detect approval, new access, newly overdue status and role changes.
        /// At most one transition branch runs, checked in this order: overdue, then access granted,
        /// then role change.
        /// </summary>
        private async Task RefreshSessionStateAsync(bool loadData, bool showApprovalMessage)
        {
            // _refreshingSession stops overlapping runs, such as a timer tick and a click at the
            // same time. A blank token makes the call do nothing, which is why Login_Click sets
            // the token first.
            if (_refreshingSession || string.IsNullOrWhiteSpace(_server.SessionToken)) return;
            _refreshingSession = true;
            try
            {
                // These values are captured before the server read, because _currentUser is
                // overwritten a few lines below.
                var hadAccess = _currentUser?.HasAppAccess == true;
                var wasApproved = _currentUser?.Approved == true;
                var wasOverdue = _currentUser?.SubscriptionOverdue == true;
                var oldRole = _currentUser?.Role;
                var freshUser = await _server.MeAsync();
                SetInternetAvailability(true, "");
                // A successful read clears the time of the first connectivity failure, which the
                // catch below sets.
                _centralMudaDesde = null;
                _currentUser = freshUser;
                UpdateUi();

                // Each flag is true only on a false-to-true change. For example, access false
                // before and HasAppAccess true now sets accessGranted.
                var becameApproved = !wasApproved && freshUser.Approved;
                var accessGranted = !hadAccess && freshUser.HasAppAccess;
                var becameOverdue = !wasOverdue && freshUser.SubscriptionOverdue;
                var permissionsChanged = oldRole != freshUser.Role;

                // The data also loads when loadData is false, if access was only just granted. For
                // example, the manual refresh passes loadData false but still loads everything
                // after an approval.
                var carregarAcervo = freshUser.HasAppAccess && (loadData || accessGranted);
                if (carregarAcervo)
                {
                    await EspelharTermoAsync();
                    await LoadMessagesAsync();
                    await LoadParticipantsAsync();
                    await LoadDashboardStatsAsync();
                    await CarregarResumoAsync();
                    await AtualizarEscutaAsync();
                    await AtualizarRecebidosAsync();
                    await AtualizarConsentimentoDaVozAsync();
                    // IsAdmin reads _currentUser, which already holds freshUser from above, so
                    // the new role decides the admin lists.
                    if (IsAdmin())
                    {
                        await LoadPendingAsync();
                        await LoadUsersAsync();
                    }
                }

                // An overdue account takes priority over any other change. A grant and a role
                // change seen in the same read give no notice.
                if (becameOverdue)
                {
                    // A assinatura venceu: o canal saiu da rede. Aqui só para a automação e avisa.
                    StopAutomationInternal();
                    // The overdue notice is logged once. It is re-armed only when access
                    // comes back.
                    if (!_subscriptionBlockNoticeShown)
                    {
                        _subscriptionBlockNoticeShown = true;
                        // An empty VenceEmTexto drops the date from the message instead of
                        // printing a blank one.
                        var venceu = freshUser.VenceEmTexto;
                        Log(venceu.Length > 0
                            ? "Assinatura vencida em " + venceu + ". Seu canal saiu da rede e a automação parou."
                            : "Assinatura vencida. Seu canal saiu da rede e a automação parou.");
                    }
                }
                else if (accessGranted)
                {
                    // Re-arming the overdue notice here lets a later lapse be logged again.
                    // _abrirAcervo is read once by ConsumirAberturaDoAcervo.
                    _subscriptionBlockNoticeShown = false;
                    _abrirAcervo = true;
                    if (showApprovalMessage)
                    {
                        var vence = freshUser.VenceEmTexto;
                        // becameApproved picks the approval text. Otherwise this is a renewal,
                        // which shows VenceEmCurto on screen, while the log keeps the longer
                        // VenceEmTexto.
                        var msg = becameApproved
                            ? "Aprovado. Seu acervo já está na tela."
                            : (vence.Length > 0 ? "Renovado até " + freshUser.VenceEmCurto + "." : "Renovado.");
                        EscreverApoio(msg);
                        Log(becameApproved
                            ? "Conta aprovada. Acervo carregado sem clique."
                            : (vence.Length > 0 ? "Assinatura renovada até " + vence + "." : "Assinatura renovada."));
                    }
                }
                else if (permissionsChanged)
                {
                    // O papel da conta mudou sem ninguém apertar nada.
                    Log("Permissões da conta atualizadas automaticamente.");
                }
            }
            catch (SessaoVencidaException)
            {
                EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
            }
            catch (LimiteException ex)
            {
                // A rate-limit response is handed to AguardarLimite and is not logged as an error.
                AguardarLimite(ex);
            }
            catch (Exception ex)
            {
                // Other failures keep the current user and data as they are and only log. The log
                // line says "manual" whichever caller started the refresh.
                if (IsConnectivityFailure(ex))
                {
                    SetInternetAvailability(false, "Internet instável. Não foi possível consultar sua situação no servidor.");
                    // ??= keeps the time of the first failure, so repeated failures do not push it
                    // forward. A successful refresh clears it.
                    _centralMudaDesde ??= DateTime.UtcNow;
                    AplicarEstado();
                }
                Log("Atualização manual da sessão: " + ex.Message);
            }
            finally
            {
                _refreshingSession = false;
            }
        }

        /// <summary>
        /// Mirrors the server's automation status into the window. Consent counts as verified only
        /// when the server reports automation enabled and gives a non-blank sender name.
        /// </summary>
        private async Task EspelharTermoAsync()
        {
            try
            {
                var (enabled, senderKickName, _, disconnectedAt) = await _server.AutomationStatusAsync();
                var antes = _automationConsentVerified;
                // For example, enabled true with an empty sender name still leaves consent
                // unverified.
                _automationConsentVerified = enabled && !string.IsNullOrWhiteSpace(senderKickName);
                // The flag is raised only around this assignment, so the mirrored value is set
                // under the same guard the linking flow uses.
                _loadingConsentState = true;
                ConsentCheck.IsChecked = enabled;
                _loadingConsentState = false;
                _termoEspelhado = true;
                if (!string.IsNullOrWhiteSpace(senderKickName))
                    AutomationChannelBox.Text = senderKickName;
                // Only a verified consent clears the Termo stop cause. An unverified one leaves
                // any earlier stop in place.
                if (_automationConsentVerified) LimparParada(CausaDaParada.Termo);

                // desmarcou is true only on a verified-to-unverified change since the last call. A
                // non-empty disconnectedAt means the sender has to sign in again, not that the
                // terms were unchecked.
                var desmarcou = antes && !_automationConsentVerified;
                var motivo = !string.IsNullOrWhiteSpace(disconnectedAt)
                    ? "Conta de envio precisa autenticar de novo."
                    : "Termo desmarcado na central. Leia e autorize de novo.";
                if (desmarcou && _automationRunning)
                {
                    StopAutomationInternal();
                    Log("A automação parou. " + motivo);
                }
                // The countdown text shows the reason only right after consent was lost.
                // Otherwise, while automation is stopped or unverified, the text is cleared.
                if (!_automationRunning || !_automationConsentVerified)
                    AutomationCountdownText.Text = (desmarcou && !_automationConsentVerified)
                        ? motivo : "";

                RefreshAutomationToggleButtons();
            }
            catch (Exception ex)
            {
                Log("Status automação: " + ex.Message);
            }
        }

        /// <summary>
        /// A lighter reload than RefreshSessionStateAsync. It skips participants, dashboard stats
        /// and the received list, forces LoadHeimdallAsync, and does nothing without app access.
        /// </summary>
        private async Task RecarregarAcervoAsync()
        {
            if (_currentUser?.HasAppAccess != true) return;

            await EspelharTermoAsync();
            await LoadMessagesAsync();
            await LoadHeimdallAsync(forcar: true);
            await CarregarResumoAsync();
            await AtualizarEscutaAsync();
            await AtualizarConsentimentoDaVozAsync();
        }

        /// <summary>Vale uma vez só: abre o acervo quando o aceite veio no mesmo ciclo.</summary>
        private bool ConsumirAberturaDoAcervo()
        {
            // Read-and-clear: the first call after RefreshSessionStateAsync grants access returns
            // true, and every later call returns false until access is granted again.
            var abrir = _abrirAcervo;
            _abrirAcervo = false;
            return abrir;
        }
        #region Menu Conta

        /// <summary>
        /// Timer handler. It first retries the phrase rules if they have not loaded yet. A session
        /// still waiting for the central is restored instead of refreshed, and the early return
        /// skips the normal refresh for that tick.
        /// </summary>
        private async void SessionRefreshTimer_Tick(object? sender, EventArgs e)
        {
            // The phrase rules failed to load at start: they are asked for again until they arrive.
            if (!_clientPolicy.Carregada)
                await LoadClientPolicyAsync();
            // A kept session that found the central down goes through the whole restore again.
            if (_sessaoAguardandoCentral)
            {
                // The saved token and timestamp are passed back unchanged, and regravar false asks
                // the restore not to save them again.
                await RestaurarSessaoAsync(_server.SessionToken, _sessaoSalvaEm, regravar: false);
                return;
            }
            // showApprovalMessage is true here, so an approval or renewal picked up by the timer
            // is shown to the user.
            await RefreshSessionStateAsync(loadData: true, showApprovalMessage: true);
            if (_currentUser?.HasAppAccess == true)
            {
                await AtualizarEscutaAsync();
                await AtualizarConsentimentoDaVozAsync();
            }
        }

        /// <summary>
        /// The steps run in a set order. Automation and listening stop first, the central is told
        /// if there is a token, and the local session is cleared last whatever the outcome.
        /// </summary>
        private async Task SairDaContaAsync()
        {
            // Para a automação e a escuta, avisa a central e apaga a chave guardada.
            StopAutomationInternal();
            await DesligarEscutaAsync();
            try
            {
                // Disconnect is attempted only with a token. Any failure is swallowed so
                // LimparSessaoLocal below always runs.
                if (!string.IsNullOrWhiteSpace(_server.SessionToken))
                    await _server.DisconnectAsync();
            }
            catch
            {
                // Se a central estiver fora do ar, o app limpa por aqui mesmo.
            }

            // This runs after the swallowed disconnect, so the local sign-out happens even when
            // the central is unreachable.
            LimparSessaoLocal();
            Log("Saiu desta conta. A central foi avisada e a chave guardada foi apagada.");
        }

        private void Conta_Click(object sender, RoutedEventArgs e)
        {
            // The menu is anchored to the Conta button before it opens, and ContaMenu_Opened then
            // fills it in.
            ContaMenu.PlacementTarget = ContaButton;
            ContaMenu.IsOpen = true;
        }

        /// <summary>
        /// Monta o menu Conta na hora de abrir, com o que o estado atual pede.
        /// </summary>
        private void ContaMenu_Opened(object? sender, RoutedEventArgs e)
        {
            var comConta = _currentUser is not null;
            var visivel = comConta ? Visibility.Visible : Visibility.Collapsed;

            // The stored factor is sorted into three levels. For example, 3 shows as 2, 7 shows as
            // 4, and 0 or a negative value shows as 1. Exactly one pacing item ends up checked.
            var fator = _config.RitmoFator >= 4 ? 4 : _config.RitmoFator >= 2 ? 2 : 1;
            RitmoNormalItem.IsChecked = fator == 1;
            RitmoDevagarItem.IsChecked = fator == 2;
            RitmoBemDevagarItem.IsChecked = fator == 4;

            // Tudo o que é da conta aparece só com a conta logada.
            RitmoCabecalhoItem.Visibility = visivel;
            RitmoNormalItem.Visibility = visivel;
            RitmoDevagarItem.Visibility = visivel;
            RitmoBemDevagarItem.Visibility = visivel;
            RitmoSeparador.Visibility = visivel;
            VerEnviosItem.Visibility = visivel;
            SairItem.Visibility = visivel;
            SairSeparador.Visibility = visivel;

            // IsAdmin also requires app access, so an admin without access does not see the panel
            // item.
            PainelAdmItem.Visibility = IsAdmin() ? Visibility.Visible : Visibility.Collapsed;
            // The pending count is shown in the gesture-text slot, on the right side of the item.
            PainelAdmItem.InputGestureText = PendenciasDoAdm();
            // "Fechar app" só aparece se o botão X tiver virado minimizar. Aí é que ele faz falta.
            FecharAppItem.Visibility = _config.AoFechar == "minimizar" ? Visibility.Visible : Visibility.Collapsed;

            // The ! operator is needed only because comConta already proved the user is not null.
            var quem = comConta ? $"@{ReceiverName(_currentUser!)}" : "sem conta";
            MenuRodapeItem.Header = $"v{VersaoInstalada()} · {quem} · {ServidorNaQuilha()}";
        }

        /// <summary>
        /// Quantas pendências o adm tem, para mostrar ao lado do item do painel.
        /// </summary>
        private string PendenciasDoAdm()
        {
            // A missing list counts as zero, which gives an empty label. For example, one item
            // gives "1 pendente" and three give "3 pendentes".
            var n = PendingList?.Items.Count ?? 0;
            return n == 1 ? "1 pendente" : n > 1 ? $"{n} pendentes" : "";
        }

        private void Ritmo_Click(object sender, RoutedEventArgs e)
        {
            // The pacing factor comes from the item's Tag. A Tag that does not parse as a number
            // makes the click do nothing.
            if (sender is not MenuItem item || !int.TryParse(item.Tag?.ToString(), out var fator)) return;
            _config.RitmoFator = fator;
            // The factor is saved exactly as parsed. Only ContaMenu_Opened sorts it into the three
            // levels when it shows it.
            _configStore.Save(_config);
            RitmoNormalItem.IsChecked = fator == 1;
            RitmoDevagarItem.IsChecked = fator == 2;
            RitmoBemDevagarItem.IsChecked = fator == 4;
            Log("Ritmo dos meus comentários: " + RitmoNaTela() + ". Vale a partir do próximo envio.");
        }

        private async void VerEnvios_Click(object sender, RoutedEventArgs e)
        {
            if (_currentUser is null) return;
            await MostrarMeusEnviosAsync();
        }

        private void AbrirLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!File.Exists(CaminhoDoLog))
                    Log("Abrindo o arquivo de log.");
                // The shell opens the log with the program associated with that file type. Any
                // failure is only logged.
                Process.Start(new ProcessStartInfo(CaminhoDoLog) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log("Não consegui abrir o arquivo de log: " + ex.Message);
            }
        }

        private void PainelAdm_Click(object sender, RoutedEventArgs e)
        {
            // Access is checked again at click time, because the role may have changed since the
            // menu was built.
            if (!IsAdmin()) return;
            AbrirCamadaAdm();
            // The Users navigation handler is called directly, so the panel opens already on the
            // users screen.
            NavButton_Click(UsersNavButton, new RoutedEventArgs());
        }

        // Sair desta conta pede confirmação: só o segundo clique em até 5 segundos sai.
        private async void Sair_Click(object sender, RoutedEventArgs e)
        {
            // The first click only arms the exit. For example, a second click 3 seconds later
            // signs out, while one 6 seconds later just arms it again.
            if (_saidaPedidaEm is { } pediu &&
                DateTime.UtcNow - pediu <= TimeSpan.FromSeconds(5))
            {
                DesarmarSaida();
                ContaMenu.IsOpen = false;
                await SairDaContaAsync();
                return;
            }
            _saidaPedidaEm = DateTime.UtcNow;
            SairItem.Header = "Confirmar saída?";
            // Stop followed by Start restarts the timer's full interval from this click.
            _saidaTimer.Stop();
            _saidaTimer.Start();
        }

        private void DesarmarSaida()
        {
            _saidaTimer.Stop();
            _saidaPedidaEm = null;
            SairItem.Header = "Sair desta conta";
        }

        private async void RefreshSession_Click(object sender, RoutedEventArgs e)
        {
            // With no session there is nothing to refresh, so only the screen is brought up to
            // date.
            if (string.IsNullOrWhiteSpace(_server.SessionToken))
            {
                UpdateUi();
                return;
            }

            // loadData is false, so the full data set reloads only when access was just granted.
            // Stats and participants are then refreshed for any user who has access.
            await RefreshSessionStateAsync(loadData: false, showApprovalMessage: true);
            if (_currentUser?.HasAppAccess == true)
            {
                await LoadDashboardStatsAsync();
                await LoadParticipantsAsync();
            }
        }

        private void MinimizeWindow_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaximizeRestoreWindow_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal. A minimized window becomes maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        // Usa o mesmo caminho do fechar normal, então o `AoFechar` das configurações ainda vale.
        private void CloseWindow_Click(object sender, RoutedEventArgs e)
        {
            // Close runs the window's normal closing path, so a close from this button and a close
            // from the title bar behave the same way.
            Close();
        }

        #endregion

        /// <summary>
        /// Requires both app access and an Admin or Owner role. An admin or owner whose access has
        /// lapsed is treated as a regular user.
        /// </summary>
        private bool IsAdmin() => _currentUser?.HasAppAccess == true && (_currentUser.Role == UserRole.Admin || _currentUser.Role == UserRole.Owner);

    }
}
