/*
 * Builds the status texts on the main window, runs the automation send cycle and the server
 * diagnostic, and switches which dashboard cards are shown. Server results are stored in fields
 * such as _recepcao, _diagnosticoEmissor, _avisoDoEnvio and _heimdallEstado, and the Linha*
 * methods read those fields whenever the screen state is redrawn. DiagnosticarAsync can demote the
 * account from sender to receiver and stop automation. AutomationTimer_Tick counts down, stops the
 * timer while a send is awaited, reschedules through Agendar, and restarts the timer only if
 * automation is still running. Log writes each line to the on-screen box and to a file that is
 * emptied once it passes about 1 MB.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Joins up to four hints, separated by two spaces: the send warning, the sender diagnostic,
    /// the receiver phrase and a count of pending suggestions. Each hint is added only if its own
    /// condition holds. Example: automation is running, only one suggestion is pending and no other
    /// field is set, so the result is "1 sugestão nova no acervo.".
    /// </summary>
    private string LinhaDeDiagnostico(EstadoNaTela e)
    {
        // In these states, or when the user has no access, the main banner carries the whole
        // message, so the diagnostic line stays empty.
        if (_currentUser?.HasAppAccess != true || e.Estado is EstadoDaTela.Desconectado or EstadoDaTela.CadastroPendente or EstadoDaTela.AguardandoLiberacao or EstadoDaTela.AssinaturaVencida)
        {
            return "";
        }

        var partes = new List<string>();

        // The send warning only matters while automation is running. A stale warning stays stored
        // but is not shown.
        if (_automationRunning && !string.IsNullOrWhiteSpace(_avisoDoEnvio))
        {
            partes.Add(_avisoDoEnvio!);
        }
        // Skipped in ContaDeEnvioCaiu because that state's banner already reports the dropped
        // sender account.
        if (!string.IsNullOrWhiteSpace(_diagnosticoEmissor)
            && e.Estado != EstadoDaTela.ContaDeEnvioCaiu)
        {
            partes.Add(_diagnosticoEmissor!);
        }

        var frase = FraseDaRecepcao();
        // The receiver phrase is dropped when RecepcaoRepeteAFaixa says the banner already shows
        // the same situation.
        if (frase.Length > 0 && !RecepcaoRepeteAFaixa(e))
        {
            partes.Add(frase);
        }

        // Counts as zero when the Heimdall state or its pending list is null.
        var novas = _heimdallEstado?.Pendentes?.Count ?? 0;
        if (_automationRunning && novas > 0)
        {
            partes.Add(novas == 1
                ? "1 sugestão nova no acervo."
                : $"{novas} sugestões novas no acervo.");
        }

        // With no parts this returns an empty string, which the caller treats as nothing to show.
        return string.Join("  ", partes);
    }

    /// <summary>
    /// Maps the receiver code to the screen states whose banner already says the same thing.
    /// "em_carencia" and "vencendo" always count as repeated, so they never reach the diagnostic
    /// line. A null _recepcao gives a null code, which falls to false.
    /// </summary>
    private bool RecepcaoRepeteAFaixa(EstadoNaTela e) => _recepcao?.Codigo switch
    {
        "sem_emissora" => e.Estado is EstadoDaTela.ContaDeEnvioCaiu or EstadoDaTela.SemContaDeEnvio,
        "sem_canal" or "canal_nao_encontrado" or "sem_conferencia" =>
            e.Estado == EstadoDaTela.CanalNaoConfirmado,
        "em_carencia" or "vencendo" => true,
        _ => false,
    };

    /// <summary>
    /// Returns a subscription warning only for users with access who are not disconnected or
    /// overdue.
    /// </summary>
    private string LinhaDeAssinatura(EstadoNaTela e)
    {
        var u = _currentUser;
        if (u?.HasAppAccess != true
            || e.Estado is EstadoDaTela.Desconectado or EstadoDaTela.AssinaturaVencida)
        {
            return "";
        }
        // Grace period is checked before near-expiry, so a user in grace never gets the "vence"
        // wording.
        if (u.EmCarencia) return AvisoDeCarencia(u);
        if (u.Vencendo) return AvisoDeVencimento(u);
        return "";
    }

    /// <summary>
    /// Warns only when the session is close to expiring and the expiry moment is known. The date is
    /// converted to local time and shown as day/month.
    /// </summary>
    private string LinhaDeSessao(EstadoNaTela e)
    {
        if (_currentUser?.HasAppAccess != true
            || e.Estado is EstadoDaTela.Desconectado or EstadoDaTela.AssinaturaVencida)
        {
            return "";
        }
        if (SessaoVencendo && SessaoVenceEm is { } vence)
        {
            return $"Sua sessão vence em {vence.ToLocalTime():dd/MM}. "
                + "Clica em CONECTAR KICK quando não estiver ao vivo pra renovar.";
        }
        return "";
    }

    private string FraseDaRecepcao()
    {
        var r = _recepcao;
        // No receiver data gives an empty phrase. Otherwise VozDaCasa.Frase turns the code, phrase
        // and channel into display text.
        return r == null ? "" : VozDaCasa.Frase(r.Codigo, r.Frase, r.Canal);
    }

    /// <summary>
    /// The text is trimmed, and the box collapses when it is empty so it leaves no blank gap in the
    /// layout.
    /// </summary>
    private void EscreverApoio(string? texto)
    {
        QuickInfoBox.Text = (texto ?? "").Trim();
        QuickInfoBox.Visibility = QuickInfoBox.Text.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns quietly when the sheet's warning element does not exist. Otherwise it shows the
    /// trimmed text, or collapses the element when nothing remains.
    /// </summary>
    private void AvisarNaFolha(string? texto)
    {
        if (FolhaAvisoText == null)
        {
            return;
        }
        var limpo = (texto ?? "").Trim();
        FolhaAvisoText.Text = limpo;
        FolhaAvisoText.Visibility = limpo.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Shows a warning on the status card, using the error style and brush keys when erro is true
    /// and the amber ones otherwise. Null or whitespace text hides the card.
    /// </summary>
    private void MostrarAvisoDoStatus(string? texto, bool erro = true)
    {
        if (StatusAvisoCard == null || StatusAvisoText == null)
        {
            return;
        }

        // The text is copied to the sheet before the empty check, so an empty call also clears the
        // sheet's warning while the sheet is open.
        if (FolhaAutorizar != null && FolhaAutorizar.Visibility == Visibility.Visible)
        {
            AvisarNaFolha(texto);
        }

        if (string.IsNullOrWhiteSpace(texto))
        {
            StatusAvisoCard.Visibility = Visibility.Collapsed;
            return;
        }

        StatusAvisoCard.Style = (Style)FindResource(erro ? "AvisoErro" : "Aviso");
        StatusAvisoText.Foreground = Pincel(erro ? "SangueHi" : "Ambar");
        StatusAvisoText.Text = texto.Trim();
        StatusAvisoCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only accounts whose type is "receiver", compared without regard to case, are offered the
    /// link-sender action.
    /// </summary>
    private bool PodeVincularEnvio() =>
        string.Equals(_accountType, "receiver", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks run in a fixed order, and the first one that fails sets the reason. Example: with the
    /// service switched off and the vault full, the reported reason is the switched-off service,
    /// not the full vault.
    /// </summary>
    private bool PodePedirSugestoes(out string porQueNao)
    {
        porQueNao = "";
        if (_heimdallForaDoAr || _heimdallEstado == null)
        {
            porQueNao = "O Heimdall está fora do ar agora. Tento de novo em 1 minuto.";
            return false;
        }
        if (_heimdallEstado.Pendentes.Count > 0)
        {
            porQueNao = "Decide as sugestões que já estão aí e o Heimdall escreve mais.";
            return false;
        }
        if (!_heimdallEstado.ServicoLigado)
        {
            porQueNao = "O Heimdall está desligado na central. Você pode escrever as suas frases.";
            return false;
        }
        if (_heimdallEstado.Vagas <= 0)
        {
            porQueNao = "Seu acervo está cheio: apaga uma frase pra abrir vaga.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Dispatches the slot button on _acaoDoSlot. Pausar and Voltar both go to the start/stop
    /// toggle, and values not listed do nothing.
    /// </summary>
    private async void Slot_Click(object sender, RoutedEventArgs e)
    {
        switch (_acaoDoSlot)
        {
            case AcaoDoSlot.Pausar:
            case AcaoDoSlot.Voltar:
                StartAutomation_Click(sender, e);
                break;
            case AcaoDoSlot.ConectarKick:
                Login_Click(sender, e);
                break;
            case AcaoDoSlot.CompletarCadastro:
                await SubmitAccessRequestAsync();
                break;
            case AcaoDoSlot.VincularEnvio:
                LinkSender_Click(sender, e);
                break;
            case AcaoDoSlot.VerEAprovar:
            case AcaoDoSlot.VerEDescartar:
                await MostrarAcervoAsync();
                break;
            case AcaoDoSlot.PedirSugestoes:
                await PedirSugestoesAsync();
                break;
        }
    }

    /// <summary>
    /// Does nothing while Heimdall is busy or the user lacks access. It clears any previous message
    /// and marks its origin as a request. The vault is shown before generation starts.
    /// </summary>
    private async Task PedirSugestoesAsync()
    {
        if (_heimdallOcupada || _currentUser?.HasAppAccess != true)
        {
            return;
        }
        _recadoDoHeimdall = null;
        _origemDoRecado = OrigemDoRecado.Pedido;
        await MostrarAcervoAsync();
        await GerarSugestoesAsync();
    }

    /// <summary>
    /// Resets the history view and the flag recording that the user collapsed the banner, then
    /// redraws the dashboard. Messages are loaded only for users with access.
    /// </summary>
    private async Task MostrarAcervoAsync()
    {
        _historyViewActive = false;
        _faixaRecolhidaPelaPessoa = false;
        ShowDashboard();
        AtualizarPainelDoHeimdall();
        if (_currentUser?.HasAppAccess == true)
        {
            await LoadMessagesAsync();
        }
    }

    /// <summary>
    /// Always marks a diagnostic as pending. It starts one, without awaiting it, only when
    /// JanelaDoDiagnostico has passed since the last run; otherwise the pending flag stays set.
    /// </summary>
    private void PedirDiagnostico()
    {
        if (_currentUser?.HasAppAccess != true)
        {
            return;
        }
        _diagnosticoPendente = true;
        if (DateTime.UtcNow - _ultimoDiagnostico >= JanelaDoDiagnostico)
        {
            _ = DiagnosticarAsync();
        }
    }

    /// <summary>
    /// _diagnosticando prevents overlapping runs, and a session token is required. The run time is
    /// recorded before the call, so a failed run still counts toward the throttle window.
    /// </summary>
    private async Task DiagnosticarAsync()
    {
        if (_diagnosticando || _currentUser?.HasAppAccess != true
            || string.IsNullOrWhiteSpace(_server.SessionToken))
        {
            return;
        }
        _diagnosticando = true;
        _diagnosticoPendente = false;
        _ultimoDiagnostico = DateTime.UtcNow;
        try
        {
            var d = await _server.AutomationDiagnosticAsync();
            if (d == null)
            {
                return;
            }

            // The receiver data is replaced, and the sender hint is cleared so that only this
            // run's outcome can set it again.
            _recepcao = d.Recepcao;
            _diagnosticoEmissor = "";

            var passos = d.Steps ?? new List<string>();
            // Steps prefixed with "RECEPCAO:" are left out of the readable step text used in logs.
            var passosLegiveis = string.Join(" ", passos.Where(s => !s.StartsWith("RECEPCAO:", StringComparison.Ordinal)));
            var tokenMorto = TokenMorto(d, passos);
            // A failure at the token stage that is not an expiry is treated as a temporary Kick
            // outage, not a lost account.
            var kickFalhou = !d.Ok && d.Stage == "token" && !tokenMorto;
            // The sender counts as answering when the run succeeded or failed at any stage other
            // than the four sender stages.
            var emissoraRespondeu = d.Ok
                || d.Stage is not ("access" or "sender_account" or "token" or "scope");

            // A dead token on an authenticated sender demotes the account to receiver and records
            // the sender as the cause of the stop. Automation is stopped if it was running.
            if (tokenMorto && _senderAuthenticated)
            {
                _senderAuthenticated = false;
                _accountType = "receiver";
                _causaDaParada = CausaDaParada.Emissora;
                _paradoPeloServidor = "A conta de envio caiu. Clique em VINCULAR CONTA DE ENVIO.";
                if (_automationRunning)
                {
                    StopAutomationInternal();
                }
                Log("Diagnóstico: a conta de envio caiu (" + VozDaCasa.Etapa(d.Stage) + "). " + passosLegiveis);
            }
            else if (tokenMorto)
            {
                _diagnosticoEmissor = "A conta de envio caiu.";
            }
            else if (kickFalhou)
            {
                _diagnosticoEmissor = "A Kick não respondeu agora. Sua conta de envio continua; confiro de novo em 5 min.";
            }

            // The summary is the stage, or "pronto" on success, plus "|" and the receiver code,
            // for example "scope|sem_canal". The diagnostic is logged only when this summary
            // changes, so repeated identical runs do not flood the log.
            var resumo = (d.Ok ? "pronto" : d.Stage) + "|" + d.Recepcao?.Codigo;
            if (resumo != _ultimoDiagnosticoResumo)
            {
                _ultimoDiagnosticoResumo = resumo;
                Log("Diagnóstico: " + (d.Ok ? "pronto pra enviar" : "parou porque " + VozDaCasa.Etapa(d.Stage))
                    + (kickFalhou ? " (a Kick não respondeu; a conta de envio continua). " + passosLegiveis : "")
                    + (d.Recepcao == null ? "" : " · quem recebe: "
                        + VozDaCasa.Frase(d.Recepcao.Codigo, d.Recepcao.Frase, d.Recepcao.Canal)));
            }

            // The sender answers again after a server stop caused by the sender, so the session
            // type is re-read. The method returns here, skipping the UI refresh below.
            if (emissoraRespondeu && !_senderAuthenticated && _paradoPeloServidor != null && _causaDaParada == CausaDaParada.Emissora)
            {
                Log("Diagnóstico: a conta de envio respondeu de novo. Relendo o status da sessão.");
                await LerTipoDaSessaoAsync();
                return;
            }
            // A dead token changes the account type, so the whole UI is refreshed. Otherwise only
            // the toggle buttons need updating.
            if (tokenMorto)
            {
                UpdateUi();
            }
            else
            {
                RefreshAutomationToggleButtons();
            }
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (LimiteException ex)
        {
            AguardarLimite(ex);
        }
        catch (Exception ex)
        {
            Log("Diagnóstico: " + ex.Message);
        }
        finally
        {
            // Clears the guard even after an exception, so later diagnostics can run.
            _diagnosticando = false;
        }
    }

    /// <summary>
    /// A "scope" failure always counts as a dead token. A "token" failure counts only when some
    /// step mentions "expirou", in any case. Example: Stage "token" with a step "Token expirou"
    /// gives true; without such a step it gives false.
    /// </summary>
    private static bool TokenMorto(Diagnostico d, List<string> passos)
    {
        if (d.Ok)
        {
            return false;
        }
        if (d.Stage == "scope")
        {
            return true;
        }
        return d.Stage == "token" && passos.Any(s => s.Contains("expirou", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prefers the Heimdall count while the service is up, then counts valid lines in the local
    /// vault. The last branch is reached only with no local vault, and returns 0 or Heimdall's
    /// stored count. Negative counts are clamped to 0.
    /// </summary>
    private int MensagensValidas()
    {
        if (_heimdallEstado != null && !_heimdallForaDoAr)
        {
            return Math.Max(0, _heimdallEstado.Validas);
        }
        if (_meuAcervo != null)
        {
            return _meuAcervo.Linhas().Count(linha => linha.Valida);
        }
        return _heimdallEstado == null ? 0 : Math.Max(0, _heimdallEstado.Validas);
    }

    /// <summary>
    /// The tick decrements _automationRemaining by one and shows it as seconds. When it reaches
    /// zero, it performs one send and schedules the next.
    /// </summary>
    private async void AutomationTimer_Tick(object? sender, EventArgs e)
    {
        if (!_automationRunning)
        {
            return;
        }

        // An overdue plan stops automation on the next tick. The log notice is written only once,
        // guarded by _subscriptionBlockNoticeShown.
        if (_currentUser?.SubscriptionOverdue == true)
        {
            StopAutomationInternal();
            UpdateUi();
            if (!_subscriptionBlockNoticeShown)
            {
                _subscriptionBlockNoticeShown = true;
                Log("O plano venceu. A automação parou até a renovação.");
            }
            return;
        }

        _automationRemaining -= 1;
        // The value is clamped only for display. The field itself may go below zero.
        var falta = Math.Max(0, _automationRemaining);
        AutomationCountdownText.Text = string.IsNullOrWhiteSpace(_motivoDaEspera)
            ? $"próximo em {falta} s"
            : $"próximo em {falta} s · {_motivoDaEspera}";
        AtualizarFilete();

        if (_automationRemaining > 0)
        {
            return;
        }

        // The timer is stopped during the awaited send so that later ticks cannot start a second
        // send before this one finishes.
        _automationTimer.Stop();
        try
        {
            var resultado = await _server.SendAutomationAsync();
            // The previous warning and wait reason are cleared before the new result is
            // classified.
            _avisoDoEnvio = null;
            _motivoDaEspera = "";
            switch (resultado.Tipo)
            {
                case EnvioTipo.Enviado:
                    Log("ENVIADO → #" + resultado.Slug + ": " + resultado.Message);
                    // After a successful send, the next interval comes from ProximoIntervalo
                    // applied to the server's wait. The summary reload runs in the background
                    // without being awaited.
                    Agendar(ProximoIntervalo(resultado.EsperarSegundos));
                    _ultimoEnvioEm = DateTime.Now;
                    AtualizarQuilha();
                    _ = CarregarResumoAsync();
                    break;
                case EnvioTipo.Pulo:
                case EnvioTipo.Cadencia:
                    // Uses the server's wait, or 60 when it is zero or negative, clamped to the
                    // range 1–2600. Example: 0 becomes 60, and 5000 becomes 2600.
                    Agendar(Math.Clamp(resultado.EsperarSegundos > 0 ? resultado.EsperarSegundos : 60, 1, 2600));
                    _motivoDaEspera = MotivoDaEspera(resultado);
                    if (resultado.Tipo == EnvioTipo.Pulo)
                    {
                        Log($"PULO → {resultado.Message} Próximo em {_automationRemaining} s.");
                    }
                    // When the server refused a message, the phrase at the reported index is
                    // marked as refused.
                    if (string.Equals(resultado.Reason, "mensagem_recusada", StringComparison.OrdinalIgnoreCase))
                    {
                        await MarcarFraseRecusadaAsync(resultado.Index);
                    }
                    break;
                case EnvioTipo.SemAcervo:
                case EnvioTipo.SemAcesso:
                case EnvioTipo.KickExpirou:
                    PararPelaCentral(resultado);
                    break;
                default:
                    // Server errors of 500 and above show a generic outage text. Other statuses
                    // show the server's own message.
                    _avisoDoEnvio = resultado.Status >= 500
                        ? "Central fora do ar. Já já volta."
                        : resultado.Message;
                    Log($"Envio ({resultado.Status}): {resultado.Message} · tentando de novo em 60 s.");
                    Agendar(Math.Clamp(resultado.EsperarSegundos > 0 ? resultado.EsperarSegundos : 60, 1, 2600));
                    break;
            }
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (LimiteException ex)
        {
            // A rate limit waits the number of seconds the server asked for, clamped to the range
            // 1–2600.
            _motivoDaEspera = "a central pediu para esperar";
            Log($"Limite: aguardo {ex.EsperarSegundos} s. {ex.Message}");
            Agendar(Math.Clamp(ex.EsperarSegundos, 1, 2600));
        }
        catch (Exception ex)
        {
            // Falls back to the exception's type name when the message is empty.
            var motivo = !string.IsNullOrWhiteSpace(ex.Message)
                ? ex.Message
                : (ex.GetType().FullName ?? "Erro desconhecido");
            _avisoDoEnvio = "Central fora do ar. Já já volta.";
            Log("Envio falhou: " + motivo + " · tentando de novo em 1 minuto.");
            Agendar(60);
        }

        // The timer restarts only if automation is still running, because session end or
        // PararPelaCentral may have stopped it during the await.
        if (_automationRunning)
        {
            _automationTimer.Start();
            AplicarEstado();
        }
    }

    private void RefreshAuthorizedChannelsUi()
    {
        // Setting ItemsSource to null first forces the list to rebuild. ToList passes a snapshot
        // of the channels.
        AuthorizedChannelsList.ItemsSource = null;
        AuthorizedChannelsList.ItemsSource = _authorizedChannels.ToList();
        ChannelCountText.Text = $"{_authorizedChannels.Count}/100 canais";
    }

    /// <summary>
    /// Writes the line with a timestamp to the on-screen log and scrolls to the end. It then
    /// appends the line, prefixed with the date, to the file at CaminhoDoLog. Errors in the file
    /// part are ignored, so a logging failure never reaches the caller.
    /// </summary>
    private void Log(string text)
    {
        var linha = $"[{DateTime.Now:HH:mm:ss}] {text}";
        LogBox.AppendText(linha + Environment.NewLine);
        LogBox.ScrollToEnd();

        try
        {
            var pasta = Path.GetDirectoryName(CaminhoDoLog);
            if (!string.IsNullOrEmpty(pasta))
            {
                Directory.CreateDirectory(pasta);
            }
            var arquivo = new FileInfo(CaminhoDoLog);
            // A file larger than 1,000,000 bytes is emptied before appending, which keeps the log
            // near that size.
            if (arquivo.Exists && arquivo.Length > 1_000_000)
            {
                File.WriteAllText(CaminhoDoLog, "");
            }
            File.AppendAllText(
                CaminhoDoLog,
                $"{DateTime.Now:yyyy-MM-dd} {linha}{Environment.NewLine}",
                new UTF8Encoding(true));
        }
        catch
        {
        }
    }

    private async Task MostrarMeusEnviosAsync()
    {
        try
        {
            // Asks for up to 100 entries and builds the dialog in code. Each entry's header is
            // colored by whether it was delivered.
            var extrato = await _server.MeusEnviosAsync(100);
            var pilha = new StackPanel { Margin = new Thickness(18) };

            pilha.Children.Add(new TextBlock { Text = "MEUS ENVIOS", Style = (Style)FindResource("Titulo") });

            var r = extrato.Resumo ?? new ExtratoResumo();
            var entregues = r.Entregues;
            pilha.Children.Add(new TextBlock
            {
                Text = entregues == 0 && extrato.Itens.Count == 0
                    ? "Nenhum envio ainda. Deixa o app aberto que ele sai sozinho."
                    : $"{entregues} entregue(s) no total, em {r.CanaisAlcancados} canal(is). "
                      + $"Abaixo, as últimas {extrato.Itens.Count} tentativas.",
                Style = (Style)FindResource("Corpo"),
                Margin = new Thickness(0, 6, 0, 0)
            });

            var lista = new ListBox
            {
                Margin = new Thickness(0, 14, 0, 0),
                Height = 330,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            foreach (var item in extrato.Itens)
            {
                var card = new StackPanel { Margin = new Thickness(2, 5, 2, 5) };
                var quando = new TextBlock
                {
                    Text = item.Linha,
                    Style = (Style)FindResource("NumeroMono"),
                    Foreground = Pincel(item.Entregue ? "Aurora" : "Ambar")
                };
                var detalhe = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(item.Texto) ? item.Motivo : item.Texto,
                    Style = (Style)FindResource("Corpo"),
                    Margin = new Thickness(0, 3, 0, 0)
                };
                card.Children.Add(quando);
                card.Children.Add(detalhe);
                lista.Items.Add(card);
            }
            pilha.Children.Add(lista);

            var janela = new Window
            {
                Title = "Meus envios",
                Width = 580,
                Height = 500,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.CanResize,
                Style = (Style)FindResource("JanelaBasalto"),
                Content = pilha
            };
            janela.ShowDialog();
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (Exception ex)
        {
            Log("Meus envios: " + ex.Message);
            MostrarAvisoDoStatus("Não consegui carregar seus envios agora. " + FraseDoErro(ex));
        }
    }

    /// <summary>
    /// Collapses the general cards, then places the rest by role. Admins get chat and users side by
    /// side in the first row, with the second row set to zero height. Everyone else gets the
    /// automation card spanning two columns.
    /// </summary>
    private void ShowDashboard()
    {
        DashboardCard.Visibility = Visibility.Collapsed;
        SubscriptionBlockCard.Visibility = Visibility.Collapsed;
        AdminMessagesCard.Visibility = Visibility.Collapsed;

        var administrador = _currentUser?.Role is UserRole.Owner or UserRole.Admin;
        MessagesCard.Visibility = Visibility.Collapsed;
        AutomationCard.Visibility = Visibility.Visible;
        UsersCard.Visibility = administrador ? Visibility.Visible : Visibility.Collapsed;
        ChatCard.Visibility = administrador ? Visibility.Visible : Visibility.Collapsed;

        if (administrador)
        {
            ContentGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            ContentGrid.RowDefinitions[1].Height = new GridLength(0);
            Colocar(ChatCard, 0, 0, 1, 1);
            Colocar(UsersCard, 0, 1, 1, 1);
            return;
        }

        Colocar(AutomationCard, 0, 0, 1, 2);
        AjustarLinhasDoDashboard();
    }

    /// <summary>
    /// Does nothing when the grid does not exist yet or the user is an admin, whose rows
    /// ShowDashboard already set.
    /// </summary>
    private void AjustarLinhasDoDashboard()
    {
        if (ContentGrid == null)
        {
            return;
        }
        if (_currentUser?.Role is UserRole.Owner or UserRole.Admin)
        {
            return;
        }
        ContentGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
        ContentGrid.RowDefinitions[1].Height = new GridLength(0);
    }

    /// <summary>
    /// Sets the four Grid attached properties: row, column, row span and column span.
    /// </summary>
    private static void Colocar(Border card, int linha, int coluna, int alturaEmLinhas, int larguraEmColunas)
    {
        Grid.SetRow(card, linha);
        Grid.SetColumn(card, coluna);
        Grid.SetRowSpan(card, alturaEmLinhas);
        Grid.SetColumnSpan(card, larguraEmColunas);
    }

    /// <summary>
    /// Chooses the plan label by precedence: exempt, then overdue, then grace, then normal.
    /// Example: an overdue plan with no due date gives "PLANO • VENCIDA" when no plan name is set.
    /// </summary>
    private static string TextoDoPlano(VikingUser u)
    {
        var nome = u.NomeDoPlano.Length > 0 ? u.NomeDoPlano.ToUpperInvariant() : "PLANO";
        var vence = u.VenceEmTexto;
        if (u.IsSubscriptionExempt)
        {
            return nome + " • SEM VENCIMENTO";
        }
        if (u.SubscriptionOverdue)
        {
            return vence.Length > 0 ? nome + " • VENCEU EM " + vence : nome + " • VENCIDA";
        }
        if (u.EmCarencia)
        {
            return string.IsNullOrWhiteSpace(u.AssinaturaCarenciaAte)
                ? nome + " • VENCEU EM " + vence
                : $"{nome} • VENCEU EM {vence} • RENOVA ATÉ {u.AssinaturaCarenciaAte!.Trim()}";
        }
        return vence.Length > 0 ? nome + " • VENCE EM " + vence : nome;
    }

    private static string AvisoDeCarencia(VikingUser u)
    {
        // The grace end text is trimmed and cut to its first five characters, so a value formatted
        // dd/MM/yyyy shows as dd/MM.
        var encolhido = u.VenceEmCurto.Length > 0 ? " em " + u.VenceEmCurto : "";
        var ate = u.AssinaturaCarenciaAte ?? "";
        var prazo = string.IsNullOrWhiteSpace(ate)
            ? "Renova pra não sair da rede."
            : "Tem até " + ate.Trim().Substring(0, Math.Min(5, ate.Trim().Length)) + " pra renovar sem sair da rede.";
        return $"Sua assinatura venceu{encolhido}. {prazo}{ComoPagar(u)}";
    }

    private static string AvisoDeVencimento(VikingUser u)
    {
        // A missing day count is treated as 0 and reads "hoje". Example: 1 gives "amanhã", and 3
        // gives "em 3 dias".
        var dias = u.DiasRestantes ?? 0;
        var data = u.VenceEmCurto.Length > 0 ? " (" + u.VenceEmCurto + ")" : "";
        var quando = dias <= 0 ? "hoje" : dias == 1 ? "amanhã" : $"em {dias} dias";
        return $"Seu plano vence {quando}{data}.{ComoPagar(u)}";
    }

    private static string ComoPagar(VikingUser u)
    {
        var preco = u.Cobranca?.PrecoTexto ?? "";
        var plano = u.NomeDoPlano;
        // The price part is omitted when there is no price, and the plan name is added in
        // parentheses when one is set. The instruction to send the receipt is always appended.
        var valor = preco.Length == 0 ? "" : plano.Length > 0 ? $" {preco} ({plano})." : " " + preco + ".";
        return valor + " Manda o comprovante pro ADM e segue normal.";
    }

    /// <summary>
    /// Fills the blocked-subscription card. The payment box is hidden when no price is known, and
    /// the Pix key is prefixed when one has been fetched.
    /// </summary>
    private void PreencherCardDeAssinatura(VikingUser u)
    {
        var vence = u.VenceEmTexto;
        SubscriptionBlockDetailText.Text = vence.Length > 0
            ? "Venceu em " + vence + ". Seu canal saiu da rede e a automação parou."
            : "Sua assinatura venceu. Seu canal saiu da rede e a automação parou.";

        var preco = u.Cobranca?.PrecoTexto ?? "";
        if (preco.Length == 0)
        {
            SubscriptionBlockCobrancaBorder.Visibility = Visibility.Collapsed;
            SubscriptionBlockCobrancaText.Text = "";
            return;
        }

        var plano = u.NomeDoPlano.Length > 0 ? " (" + u.NomeDoPlano + ")" : "";
        var pix = string.IsNullOrWhiteSpace(_chavePix) ? "" : "Pix " + _chavePix!.Trim() + " • ";
        SubscriptionBlockCobrancaText.Text = pix + preco + plano + " • manda o comprovante pro ADM";
        SubscriptionBlockCobrancaBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Runs at most once, because the flag is set before the await; it also stays set after a
    /// failure. The UI is refreshed only when a non-empty key arrives and a user is loaded.
    /// </summary>
    private async void PedirChavePix()
    {
        if (_chavePixPedida)
        {
            return;
        }
        _chavePixPedida = true;
        try
        {
            _chavePix = await _server.ChavePixAsync();
            if (_chavePix.Length > 0 && _currentUser != null)
            {
                UpdateUi();
            }
        }
        catch (Exception ex)
        {
            Log("Sem a chave Pix da central agora: " + ex.Message);
        }
    }

    /// <summary>
    /// Hides every other card, so only the subscription block is visible.
    /// </summary>
    private void ShowSubscriptionBlock()
    {
        DashboardCard.Visibility = Visibility.Collapsed;
        ChatCard.Visibility = Visibility.Collapsed;
        UsersCard.Visibility = Visibility.Collapsed;
        MessagesCard.Visibility = Visibility.Collapsed;
        AdminMessagesCard.Visibility = Visibility.Collapsed;
        AutomationCard.Visibility = Visibility.Collapsed;
        SubscriptionBlockCard.Visibility = Visibility.Visible;
    }
}
