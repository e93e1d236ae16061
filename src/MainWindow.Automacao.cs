using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo;

public partial class MainWindow
{
    /// O ÚNICO ponto que muda ao ligar/desligar o consentimento. Não grava na configuração
    /// global (isso deixava outra conta ligada de surpresa); grava na conta dona, no servidor.
    private async void ConsentCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingConsentState)
            return;

        // Cleared before any await, so the start stays locked while the save is in flight. Only a
        // server confirmation further down sets it true again.
        _automationConsentVerified = false;

        if (_currentUser?.CanUseAutomation != true || !_senderAuthenticated)
        {
            // Sem conta pronta não existe o que autorizar — destranca o botão de ligar.
            if (ConsentCheck.IsChecked == true)
            {
                // The flag makes ConsentCheck_Changed ignore the change this line causes. Without
                // it, the uncheck would re-enter the handler.
                _loadingConsentState = true;
                ConsentCheck.IsChecked = false;
                _loadingConsentState = false;
            }
            RefreshAutomationToggleButtons();
            return;
        }

        bool accepted = ConsentCheck.IsChecked == true;
        // _currentUser is non-null here because the CanUseAutomation check passed. Spaces, then
        // slashes at the ends, are removed: " /name/ " becomes "name".
        string channel = _currentUser.SenderKickName.Trim().Trim('/');
        AutomationChannelBox.Text = channel; // mostra o canal da conta de envio

        // Only accepting needs a name. A revoke with an empty channel still goes to the server.
        if (accepted && string.IsNullOrWhiteSpace(channel))
        {
            _loadingConsentState = true;
            ConsentCheck.IsChecked = false;
            _loadingConsentState = false;
            RefreshAutomationToggleButtons();
            AutomationCountdownText.Text = "a conta de envio não tem nome válido";
            AvisarNaFolha("A conta de envio não tem um nome válido. Vincula de novo.");
            Log("Termo: a conta de envio não tem um nome válido. Vincula de novo.");
            return;
        }

        try
        {
            // O intervalo NÃO é mandado mais: a central é quem define. Mandar o número da
            // caixa de texto (60) sobrescrevia o guardado e a central passava a testar 60 em
            // 60 segundos — era o “persistindo” do 60.
            AutomationCountdownText.Text = accepted ? "salvando o termo..." : "revogando o termo...";
            await _server.SaveAutomationConsentAsync(accepted, channel);

            if (!accepted)
            {
                // Revogação SEMPRE para a automação na hora (antes não parava se ligar falhasse).
                _automationConsentVerified = false;
                StopAutomationInternal();
                RefreshAutomationToggleButtons();
                AutomationCountdownText.Text = "termo revogado";
                Log("Consentimento de automação revogado automaticamente.");
                return;
            }

            // Confirma no servidor antes de liberar o ligar.
            (bool ConsentActive, string Channel, int IntervalSeconds, string Error) status = await _server.AutomationStatusAsync();
            // Verified only when the server reports the consent active and names a non-empty
            // channel.
            _automationConsentVerified = status.ConsentActive && !string.IsNullOrWhiteSpace(status.Channel);
            if (!_automationConsentVerified)
                throw new InvalidOperationException("O servidor não confirmou o consentimento como ativo.");

            AutomationChannelBox.Text = status.Channel;
            AutomationCountdownText.Text = "";
            AvisarNaFolha("");
            // Clears only a stop that the consent caused.
            LimparParada(CausaDaParada.Termo);
            RefreshAutomationToggleButtons();
            Log($"Consentimento salvo automaticamente. Canal #{status.Channel}. Intervalo {status.IntervalSeconds}s.");
        }
        catch (Exception ex)
        {
            // Any failure leaves the flag false, so PodeLigar keeps the start locked.
            _automationConsentVerified = false;
            RefreshAutomationToggleButtons();
            AutomationCountdownText.Text = "não gravou o termo: " + ex.Message;
            AvisarNaFolha("Não gravou o termo: " + ex.Message);
            Log("Consentimento automático: " + ex.Message);
        }
    }

    /// ÚNICO clique do painel pro robô. Ligado, PARA (segura em vez de limpar). Desligado,
    /// volta a correr.
    private async void StartAutomation_Click(object sender, RoutedEventArgs e)
    {
        if (_automationRunning)
        {
            _paradoPelaPessoa = true;
            // _paradoPelaPessoa must be set before this call. StopAutomationInternal ends in
            // RefreshAutomationToggleButtons, which would start the automation again by itself if
            // the person's pause were not already recorded.
            StopAutomationInternal();
            Log("Pausado por você. Não volta sozinho até você clicar em VOLTAR.");
            // Se deu tempo, junta a próxima versão nesta parada — cai na abertura de sempre.
            AplicarAtualizacaoSePausou();
            return;
        }

        // Clicking VOLTAR clears both the person's pause and the central's stop reason. If
        // PodeLigar still fails, nothing starts and only the buttons are repainted.
        _paradoPelaPessoa = false;
        _paradoPeloServidor = null;

        if (!PodeLigar())
        {
            RefreshAutomationToggleButtons();
            return;
        }

        await LigarAutomacaoAsync(false);
    }

    /// <summary>Liga de fato. Usado pelo VOLTAR e pelo arranque sozinho.</summary>
    private async Task LigarAutomacaoAsync(bool automatico)
    {
        // This guard makes a second start (auto and manual at once) a no-op, and it also returns
        // when logged out.
        if (_automationRunning || _currentUser == null) return;
        try
        {
            // On this path the flag comes from the save alone, without reading the status back as
            // ConsentCheck_Changed does.
            if (!_automationConsentVerified)
            {
                await _server.SaveAutomationConsentAsync(true, _currentUser.SenderKickName);
                _automationConsentVerified = true;
            }
            // A PRIMEIRA tentativa já é contada do mesmo jeito: se está tudo pronto, o
            // próximo envio é agora.
            Agendar(1);
            _automationRunning = true;
            _avisoDoEnvio = null;
            _motivoDaEspera = "";
            _automationTimer.Start();
            RefreshAutomationToggleButtons();
            AutomationCountdownText.Text = "preparando o primeiro envio";
            Log("AUTOMAÇÃO ATIVA → a central escolhe o canal e o intervalo • ritmo " + RitmoNaTela() + ".");
        }
        catch (Exception ex)
        {
            StopAutomationInternal();
            // A blank exception message falls back to the type name, so the screen never says "não
            // ligou: " with nothing after it.
            var mensagem = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().FullName ?? "Erro desconhecido" : ex.Message;
            Log("Falha ao iniciar a automação: " + mensagem);
            AutomationCountdownText.Text = "não ligou: " + mensagem;
        }
    }

    private void StopAutomation_Click(object sender, RoutedEventArgs e)
    {
        // Como no PARA do StartAutomation_Click: sem isto o refresh religa sozinho.
        _paradoPelaPessoa = true;
        StopAutomationInternal();
        Log("Automação parada.");
    }

    private void StopAutomationInternal()
    {
        _automationRunning = false;
        _automationTimer.Stop();
        _avisoDoEnvio = null;
        _motivoDaEspera = "";
        _intervaloTotal = 0;
        AutomationCountdownText.Text = "";
        RefreshAutomationToggleButtons();
    }

    private void Agendar(int segundos)
    {
        _automationRemaining = segundos;
        // _intervaloTotal is the denominator in AtualizarFilete. StopAutomationInternal zeroes it,
        // which empties the bar.
        _intervaloTotal = segundos; // sem o denominador não tem medidor
    }

    /// <summary>
    /// A central parou o envio: guarda a causa e o recado que a tela mostra.
    /// </summary>
    private void PararPelaCentral(EnvioResultado r)
    {
        if (r.Tipo == EnvioTipo.SemAcervo)
        {
            _causaDaParada = CausaDaParada.Acervo;
            string frase = VozDaCasa.FrasePorTexto(r.Message, r.Codigo);
            // When no phrase matches, only the prompt to ask Heimdall remains.
            _paradoPeloServidor = (frase.Length > 0 ? frase + " " : "") + "Pede ao Heimdall: ele escreve, você aprova.";
            _heimdallPrecisaAtualizar = true;
        }
        else if (r.PeloTermo)
        {
            // A revogação já chega pela sincronização, mas a automação não espera chegar.
            _causaDaParada = CausaDaParada.Termo;
            _automationConsentVerified = false;
            // The flag wraps the programmatic uncheck so ConsentCheck_Changed returns at once.
            // Without it, the handler would save a revocation to the server that the central
            // already made.
            _loadingConsentState = true;
            ConsentCheck.IsChecked = false;
            _loadingConsentState = false;
            _paradoPeloServidor = "Termo desmarcado na central. Leia e autorize de novo.";
        }
        else if (r.PelaEmissora)
        {
            _causaDaParada = CausaDaParada.Emissora;
            // With the sender flag false, PodeLigar fails until the account is linked again.
            _senderAuthenticated = false;            // a emissora caiu
            _accountType = "receiver";
            _paradoPeloServidor = "A conta de envio caiu. Clique em VINCULAR CONTA DE ENVIO.";
        }
        else
        {
            _causaDaParada = CausaDaParada.Acesso;
            _paradoPeloServidor = VozDaCasa.FrasePorTexto(r.Message, r.Codigo);
            // LoadHeimdallAsync clears this cause once access is back, and it only runs with the flag.
            _heimdallPrecisaAtualizar = true;
        }

        // _paradoPeloServidor is set in every branch above before this stop. That makes PodeLigar
        // false, so the refresh inside StopAutomationInternal does not restart the automation it
        // just stopped.
        StopAutomationInternal();
        Log($"A automação parou ({r.Status}{(r.Codigo == null ? "" : " " + r.Codigo)}): {r.Message}");
        UpdateUi();   // a faixa já passa a dizer o que está travando, antes do próximo 'carregarconta'
    }

    private void LimparParada(CausaDaParada causa)
    {
        // The stop is cleared only when its stored cause matches. Clearing the consent cause
        // leaves a stop from the sender or the phrase store in place.
        if (_paradoPeloServidor != null && _causaDaParada == causa)
            _paradoPeloServidor = null;
    }

    /// <summary>
    /// Próximo intervalo: o piso do servidor (120 s quando não vem) esticado pelo ritmo
    /// escolhido — o maior vence. Limita em 2600 s.
    /// </summary>
    private int ProximoIntervalo(int nextIntervalSeconds)
    {
        // Worked numbers: server 0 and factor 1 give 120; server 300 and factor 2 give 600; server
        // 900 and factor 4 give 3600, clamped to 2600. If piso * fator overflows to a negative
        // value, Max falls back to piso.
        int piso = nextIntervalSeconds > 0 ? nextIntervalSeconds : 120;
        // Only 1, 2 and 4 are possible factors: RitmoFator 3 counts as 2, and 0 or negative counts
        // as 1. RitmoNaTela uses the same thresholds and must change with them.
        int fator = _config.RitmoFator >= 4 ? 4 : _config.RitmoFator >= 2 ? 2 : 1;
        return Math.Clamp(Math.Max(piso, piso * fator), 1, 2600);
    }

    private string RitmoNaTela() => _config.RitmoFator >= 4 ? "bem devagar" : _config.RitmoFator >= 2 ? "mais devagar" : "normal";

    /// O motivo da espera mostrado na tela.
    private static string MotivoDaEspera(EnvioResultado r)
    {
        // Cadencia always shows the same text. Other results use the short server text, or a fixed
        // fallback when that text is empty.
        if (r.Tipo == EnvioTipo.Cadencia) return "aguardando a vez";
        var curto = VozDaCasa.Curto(r.Reason, r.Message);
        return curto.Length > 0 ? curto : "a central pulou";
    }

    /// <summary>
    /// O servidor recusou uma frase: recarrega o acervo e seleciona a frase apontada pelo índice.
    /// </summary>
    private async Task MarcarFraseRecusadaAsync(int? index)
    {
        _heimdallPrecisaAtualizar = true;
        await LoadMessagesAsync();
        // The reloaded list may be shorter. A null or out-of-range index leaves the selection
        // unchanged.
        if (index.HasValue && index.Value >= 0 && index.Value < MyMessagesList.Items.Count)
            MyMessagesList.SelectedIndex = index.Value;
    }

    /// Destaca o botão de pedir frases quando é ele que falta.
    private void MoverDestaque()
    {
        var secundario = (Style)FindResource("CyanButton");
        var principal = (Style)FindResource("PrimaryButton");
        bool logado = _currentUser != null;
        // PEDIR FRASES takes the primary style only while logged in and short of the required
        // count of valid phrases.
        bool prontas = MensagensValidas() >= RequiredAutomationMessageCount;

        // Cadastro ok e frases ainda faltando: é o PEDIR FRASES que destrava o resto.
        if (HeimdallPedirButton is not null)
            HeimdallPedirButton.Style = (logado && !prontas) ? principal : secundario;
    }

    private bool PodeLigar()
    {
        return _currentUser?.CanUseAutomation == true
            && _senderAuthenticated
            && _automationConsentVerified
            && _paradoPeloServidor == null;
    }

    private void RefreshAutomationToggleButtons()
    {
        // Runs before PodeLigar, so a freshly re-linked sender account removes the Emissora stop
        // and can start in this same refresh.
        if (_senderAuthenticated) LimparParada(CausaDaParada.Emissora);

        bool canStart = PodeLigar();
        AplicarEstado(canStart);
        MoverDestaque();

        // Auto-start runs only when everything is ready, nothing is running, the person did not
        // pause, and no auto-start is already queued. This method is called from many places, and
        // _ligandoSozinho keeps them from queuing several starts.
        if (canStart && !_automationRunning && !_paradoPelaPessoa && !_ligandoSozinho)
        {
            _ligandoSozinho = true;
            // BeginInvoke defers the start until the current handler has finished, so this refresh
            // completes before LigarAutomacaoAsync calls it again.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    Log("Tudo pronto. Ligando a automação sozinha.");
                    await LigarAutomacaoAsync(true);
                }
                finally
                {
                    // Reset in finally, so a failed start does not block every later auto-start.
                    _ligandoSozinho = false;
                }
            }));
        }

        DashboardAutomationToggleButton.Content = _automationRunning ? "PAUSAR" : "VOLTAR";
        // While running, the button stays enabled so it can pause. Otherwise it is enabled only
        // when a start is possible.
        DashboardAutomationToggleButton.IsEnabled = _automationRunning || canStart;
    }

    /// Sobrecarga que calcula o estado (atalho).
    private void AplicarEstado() => AplicarEstado(PodeLigar());

    /// Pinta a FAIXA DE ESTADO: a cor, o texto, a bolinha (cheia/vazada) e as linhas de
    /// diagnóstico da sessão.
    private void AplicarEstado(bool canStart)
    {
        // These elements may not exist yet while the window is loading, so painting waits.
        if (FaixaNome == null || StartAutomationButton == null) return;   // ainda montando a tela

        var est = CalcularEstado(canStart);
        var pincel = Pincel(est.Cor);
        // Ink5 is the neutral colour, so the name uses the stronger Ink2 instead of the faint
        // brush.
        bool meio = est.Cor == "Ink5";
        // Três estados do chrome pintado aqui: Aurora (ligada), Ambar (atenção), SangueHi (parou).
        FaixaEstado.Style = (Style)FindResource(
            est.Cor == "Aurora" ? "FaixaAurora" : est.Cor == "Ambar" ? "FaixaAmbar" : est.Cor == "SangueHi" ? "FaixaSangue" : "Faixa");
        FaixaNome.Text = est.Faixa;
        FaixaNome.Foreground = meio ? Pincel("Ink2") : pincel;
        FaixaFrase.Text = est.Frase;
        // A hollow dot keeps the coloured outline and clears the fill.
        FaixaPonto.Fill = est.Vazado ? Brushes.Transparent : pincel;
        FaixaPonto.Stroke = pincel;
        FaixaPonto.StrokeThickness = 1;
        FaixaDireita.Text = est.Direita;
        FaixaDireita.Visibility = est.Direita.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // O mesmo estado mora na sidebar, já pintado.
        NomeDoEstado.Text = est.Faixa;
        NomeDoEstado.Foreground = meio ? Pincel("Ink3") : Pincel("Ink2");
        PontoDoEstado.Fill = FaixaPonto.Fill;
        PontoDoEstado.Stroke = pincel;
        PontoDoEstado.StrokeThickness = 1;

        SidebarStatusText.Text = est.Faixa;
        SidebarStatusText.Foreground = NomeDoEstado.Foreground;
        SidebarStatusDot.Fill = FaixaPonto.Fill;
        SidebarStatusDot.Stroke = pincel;
        SidebarStatusDot.StrokeThickness = 1;

        AtualizarCoroa();

        Linha(DiagnosticoText, LinhaDeDiagnostico(est));
        Linha(AssinaturaText, LinhaDeAssinatura(est));
        Linha(SessaoText, LinhaDeSessao(est));

        _acaoDoSlot = est.Acao;
        StartAutomationButton.Content = RotuloDoSlot(est.Acao);
        StartAutomationButton.IsEnabled = est.SlotLigado;
        StartAutomationButton.Visibility = est.Acao == AcaoDoSlot.Nenhuma ? Visibility.Collapsed : Visibility.Visible;

        // Grade do ritmo: só aparece com a automação ligada (senão não tem ciclo a medir).
        FileteGrid.Visibility = _automationRunning ? Visibility.Visible : Visibility.Collapsed;
        AtualizarFilete();

        AtualizarStats();

        Title = "Asgard Chat · " + est.Titulo;

        _ultimoEstado = est;
        PintarTelaUnica();
        // Cada troca de tela entra no log: o suporte pergunta primeiro em que tela a pessoa estava.
        if (_estadoMostrado != est.Estado)
        {
            _estadoMostrado = est.Estado;
            Log("Tela: " + est.Faixa + " · " + est.Frase);
            PedirDiagnostico();   // cada troca de tela leva uma linha
        }
    }

    /// TextBlock que some quando a frase ficaria vazia — não deixa buraco na barra.
    /// Texto e visibilidade andam juntos de propósito.
    private static void Linha(TextBlock bloco, string texto)
    {
        bloco.Text = texto;
        bloco.Visibility = texto.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// Os números do topo: entregues e canais alcançados, lidos do resumo de envios.
    private void AtualizarStats()
    {
        if (StatEntreguesText == null || StatCanaisText == null)
            return;

        var r = _resumoDeEnvios;
        // Only the delivered count uses the live style, and only while running.
        Stat(StatEntreguesText, r?.Entregues, _automationRunning);
        Stat(StatCanaisText, r?.CanaisAlcancados, false);
    }

    /// Um número, ou “--” quando o resumo ainda não chegou.
    private void Stat(TextBlock bloco, int? valor, bool vivo)
    {
        bloco.Text = valor?.ToString() ?? "--";
        // Above zero shows the live or normal style. Zero and a missing value both get the zero
        // style, even though missing shows "--".
        bloco.Style = (Style)FindResource(valor is > 0 ? vivo ? "NumeroStatVivo" : "NumeroStat" : "NumeroStatZero");
    }

    private async Task CarregarResumoAsync()
    {
        if (_currentUser?.HasAppAccess != true)
            return;

        try
        {
            var extrato = await _server.MeusEnviosAsync(1);
            // A missing summary becomes an empty one, so later reads need no null check.
            _resumoDeEnvios = extrato.Resumo ?? new ExtratoResumo();

            // O servidor é quem guarda o último envio (`ultimoEnvio`, ISO UTC): vale se foi hoje.
            if (_ultimoEnvioEm == null
                && DateTime.TryParse(_resumoDeEnvios.UltimoEnvio, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var quando)
                && quando.ToLocalTime().Date == DateTime.Today)
            {
                _ultimoEnvioEm = quando.ToLocalTime();
            }

            AtualizarStats();
            AtualizarQuilha();
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (LimiteException ex)
        {
            // Passou da cota: espera o tempo pedido em vez de tentar de novo.
            AguardarLimite(ex);
        }
        catch (Exception ex)
        {
            Log("Resumo dos envios: " + ex.Message);
        }
    }

    // ---- o filete que conta até o próximo envio ----

    /// Barra mais fina possível que fecha de 0% a 100% a cada rodada — o tempo restante, à vista, sem precisar bater o olho nos minutos.
    private void AtualizarFilete()
    {
        if (FileteGrid == null || FileteCheio == null) return;

        // Stopped, or a total of 0, shows an empty bar. This also avoids dividing by zero below.
        if (!_automationRunning || _intervaloTotal <= 0)
        {
            FileteCheio.Width = 0;
            return;
        }

        // The clamp keeps the fill between 0% and 100% when the count goes below zero or above the
        // total. Example: total 240 with 60 left gives 1 - 60/240 = 0.75 full.
        int restante = Math.Clamp(_automationRemaining, 0, _intervaloTotal);
        double pronto = 1.0 - (double)restante / _intervaloTotal;
        FileteCheio.Width = Math.Max(0, FileteGrid.ActualWidth * pronto);
        // The bar turns Aurora only when the count reaches zero.
        FileteCheio.Fill = Pincel(restante == 0 ? "Aurora" : "PrataDim");
    }

    private void Filete_SizeChanged(object sender, SizeChangedEventArgs e) => AtualizarFilete();

    /// O texto do termo: o mesmo para a tela cheia e para a faixa de baixo.
    private static string TextoDoTermo(VikingUser u)
    {
        // A blank sender name makes the text say "de envio" instead of "@name".
        var conta = string.IsNullOrWhiteSpace(u.SenderKickName) ? "de envio" : "@" + u.SenderKickName;
        return "Autorizo o Asgard Chat a comentar com a minha conta " + conta + " nos canais da rede usando as frases do meu acervo. Paro quando quiser.";
    }

    private static string RotuloDoSlot(AcaoDoSlot ac) => ac switch
    {
        AcaoDoSlot.Pausar             => "PAUSAR",
        AcaoDoSlot.Voltar             => "VOLTAR",
        AcaoDoSlot.ConectarKick       => "CONECTAR KICK",
        AcaoDoSlot.CompletarCadastro  => "COMPLETAR CADASTRO",
        AcaoDoSlot.VincularEnvio      => "VINCULAR CONTA DE ENVIO",
        AcaoDoSlot.PedirSugestoes     => "PEDIR SUGESTÕES",
        AcaoDoSlot.VerEAprovar        => "VER E APROVAR",
        AcaoDoSlot.VerEDescartar      => "VER E DESCARTAR",
        _                             => ""
    };

    /// <summary>
    /// A missing key falls back to Ink2. If Ink2 is also missing, FindResource throws.
    /// </summary>
    private SolidColorBrush Pincel(string chave)
        => (TryFindResource(chave) as SolidColorBrush) ?? (SolidColorBrush)FindResource("Ink2");

    /// <summary>
    /// The first matching rule wins, so the order is the priority. For example, a blocked user
    /// never sees the overdue screen, and pending phrases outrank a stop by the central.
    /// </summary>
    private EstadoNaTela CalcularEstado(bool canStart)
    {
        var user = _currentUser;
        bool semRede = !NetworkInterface.GetIsNetworkAvailable();

        if (user == null)
        {
            // O instante de reconectar: a sessão está guardada, o servidor não respondeu ainda na primeira tentativa.
            if (_sessaoAguardandoCentral && _primeiraTentativaDaSessao)
            {
                return new EstadoNaTela(
                    EstadoDaTela.Carregando,
                    "CONECTANDO",
                    "Entrando com a sua sessão guardada...",
                    "Conectando",
                    "Ink5", false,
                    AcaoDoSlot.Nenhuma, false, "");
            }

            if (_sessaoAguardandoCentral)
            {
                // Internet caída (e não o servidor): o texto diz que o motivo é a internet.
                if (semRede)
                {
                    return new EstadoNaTela(
                        EstadoDaTela.SemInternet,
                        "SEM INTERNET",
                        "Sua sessão está guardada. Quando a internet voltar, entro sozinho.",
                        "Sem internet",
                        "Ambar", false,
                        AcaoDoSlot.Nenhuma, false, "");
                }

                return new EstadoNaTela(
                    EstadoDaTela.CentralForaDoAr,
                    "CENTRAL FORA DO AR",
                    "Já já volta. Sua sessão está guardada e eu tento de novo a cada 10 segundos.",
                    "Central fora do ar",
                    "Ambar", false,
                    AcaoDoSlot.Nenhuma, false, "");
            }

            // While logged out, any Kick wait asks for the channel account. Once logged in, Login
            // and Vinculo get different texts.
            if (_esperandoKick != EsperaDaKick.Nenhuma)
            {
                return new EstadoNaTela(
                    EstadoDaTela.EsperandoKick,
                    "ESPERANDO A KICK",
                    "Entra com a conta do SEU canal e volta aqui.",
                    "Esperando a Kick",
                    "Ambar", false,
                    AcaoDoSlot.ConectarKick, false, "até 3 min");
            }

            if (semRede)
            {
                return new EstadoNaTela(
                    EstadoDaTela.SemInternet,
                    "SEM INTERNET",
                    "Quando a internet voltar, conecta sua conta da Kick.",
                    "Sem internet",
                    "Ambar", false,
                    AcaoDoSlot.ConectarKick, false, "");
            }

            // O recado de quando a sessão caiu.
            if (!string.IsNullOrWhiteSpace(_recadoSemSessao))
            {
                return new EstadoNaTela(
                    EstadoDaTela.Desconectado,
                    "FALTA VOCÊ",
                    _recadoSemSessao,
                    "Falta você · entra de novo",
                    "Ambar", false,
                    AcaoDoSlot.ConectarKick, true, "");
            }

            return new EstadoNaTela(
                EstadoDaTela.Desconectado,
                "DESCONECTADO",
                "Conecta sua conta da Kick. Abre no navegador, é 1 clique.",
                "Desconectado",
                "Ink5", true,
                AcaoDoSlot.ConectarKick, true, "");
        }

        if (user.Blocked)
        {
            return new EstadoNaTela(
                EstadoDaTela.Bloqueada,
                "BLOQUEADA",
                "Fala com o ADM.",
                "Bloqueada",
                "SangueHi", false,
                AcaoDoSlot.Nenhuma, false, "");
        }

        if (_esperandoKick == EsperaDaKick.Login)
        {
            return new EstadoNaTela(
                EstadoDaTela.EsperandoKick,
                "ESPERANDO A KICK",
                "Entra com a conta do SEU canal e volta aqui.",
                "Esperando a Kick",
                "Ambar", false,
                AcaoDoSlot.ConectarKick, false, "até 3 min");
        }

        if (_esperandoKick == EsperaDaKick.Vinculo)
        {
            return new EstadoNaTela(
                EstadoDaTela.EsperandoKick,
                "ESPERANDO A KICK",
                "Entra com a conta que COMENTA (a sua 2ª conta) e volta aqui.",
                "Esperando a Kick",
                "Ambar", false,
                AcaoDoSlot.VincularEnvio, false, "até 3 min");
        }

        // A central caiu: segura o último estado, sem ação no botão.
        if (_centralInacessivel || _centralMudaDesde != null)
        {
            // While the central is unreachable the slot has no action, whatever the account needs.
            var acaoOffline = AcaoDoSlot.Nenhuma;

            if (semRede)
            {
                return new EstadoNaTela(
                    EstadoDaTela.SemInternet,
                    "SEM INTERNET",
                    "Quando voltar, continua sozinho.",
                    "Sem internet",
                    "Ambar", false,
                    acaoOffline, _automationRunning, "");
            }

            return new EstadoNaTela(
                EstadoDaTela.CentralForaDoAr,
                "CENTRAL FORA DO AR",
                "Já já volta. Sua sessão está guardada.",
                "Central fora do ar",
                "Ambar", false,
                acaoOffline, _automationRunning, "");
        }

        // Venceu: dizer "VENCIDA" na tela antes de tudo informa a CAUSA, e não o sintoma.
        if (user.SubscriptionOverdue)
        {
            // An empty VenceEmCurto falls back to the generic overdue label.
            string faixa = user.VenceEmCurto.Length > 0 ? "VENCEU DIA " + user.VenceEmCurto : "ASSINATURA VENCIDA";
            return new EstadoNaTela(
                EstadoDaTela.AssinaturaVencida,
                faixa,
                "Seu canal saiu da rede e a automação parou.",
                "Assinatura vencida",
                "SangueHi", false,
                AcaoDoSlot.Nenhuma, false, "");
        }

        if (!user.HasCompleteAccessRequest)
        {
            return new EstadoNaTela(
                EstadoDaTela.CadastroPendente,
                "FALTA VOCÊ",
                "Falta terminar seu cadastro: nome, telefone e quem te chamou.",
                "Falta você · cadastro",
                "Ambar", false,
                AcaoDoSlot.CompletarCadastro, true, "");
        }

        if (!user.Approved)
        {
            // The link action is offered only when the sender account is missing, and it is
            // enabled only if PodeVincularEnvio allows it.
            bool falta = !user.HasSenderAccount;
            return new EstadoNaTela(
                EstadoDaTela.AguardandoLiberacao,
                "AGUARDANDO LIBERAÇÃO",
                $"Pedido enviado. Paga em {EnderecoDosPlanos()} e manda o comprovante pro ADM."
                    + (falta ? " Antes disso, liga a conta que comenta: é a sua 2ª conta da Kick. Sem ela o ADM não consegue liberar, e ela nunca é a que recebe." : ""),
                "Aguardando liberação",
                "Ambar", false,
                falta ? AcaoDoSlot.VincularEnvio : AcaoDoSlot.Nenhuma, falta && PodeVincularEnvio(), $"@{ReceiverName(user)}");
        }

        string contaDeEnvio = user.HasSenderAccount && !string.IsNullOrWhiteSpace(user.SenderKickName)
            ? "@" + user.SenderKickName + " → rede" : "";

        if (!user.HasSenderAccount || !_senderAuthenticated)
        {
            var acao = AcaoDoSlot.VincularEnvio;

            // A emissora caiu com a automação rodando.
            if (_paradoPeloServidor != null && _causaDaParada == CausaDaParada.Emissora)
            {
                return new EstadoNaTela(
                    EstadoDaTela.ContaDeEnvioCaiu,
                    "FALTA VOCÊ",
                    $"A conta de envio caiu. Entra de novo com @{user.SenderKickName}.",
                    "Falta você · conta de envio",
                    "Ambar", false,
                    acao, PodeVincularEnvio(), "");
            }

            return new EstadoNaTela(
                EstadoDaTela.SemContaDeEnvio,
                "FALTA VOCÊ",
                "Falta a conta que comenta.",
                "Falta você · conta de envio",
                "Ambar", false,
                acao, PodeVincularEnvio(), "");
        }

        if (!user.HasVerifiedReceiverAccount)
        {
            return new EstadoNaTela(
                EstadoDaTela.CanalNaoConfirmado,
                "FALTA VOCÊ",
                "Confirma qual é o seu canal na Kick. Clica em CONECTAR KICK.",
                "Falta você · canal",
                "Ambar", false,
                AcaoDoSlot.ConectarKick, true, "");
        }

        int prontos = MensagensValidas();
        int preciso = RequiredAutomationMessageCount;
        int backlog = _heimdallEstado?.Pendentes?.Count ?? 0;

        // True while neither Heimdall's state nor the phrase store has arrived yet. It only
        // changes the consent text.
        bool aindaCarregando = _heimdallEstado == null && _meuAcervo == null;

        if (_heimdallOcupada)
        {
            int contando = _quantasPedidas;
            return new EstadoNaTela(
                EstadoDaTela.HeimdallEscrevendo,
                "FALTA VOCÊ",
                contando == 1
                    ? "O Heimdall está escrevendo 1 frase para você ler."
                    : $"O Heimdall está escrevendo {contando} frases para você ler.",
                "Falta você · acervo",
                "Ambar", false,
                AcaoDoSlot.PedirSugestoes, false, $"{prontos}/{preciso}");
        }

        // Pending suggestions take over the screen only while stopped. A running automation keeps
        // showing LIGADA.
        if (!_automationRunning && backlog > 0)
        {
            // Nenhuma pendente aprovável: a ação é descartar, não aprovar.
            if (PendentesAprovaveis() == 0)
            {
                return new EstadoNaTela(
                    EstadoDaTela.SugestoesNovas,
                    "FALTA VOCÊ",
                    backlog == 1
                        ? "A frase que veio não passou. Descarta pra liberar o próximo lote."
                        : $"Nenhuma das {backlog} frases passou. Descarta pra liberar o próximo lote.",
                    "Falta você · descartar",
                    "Ambar", false,
                    AcaoDoSlot.VerEDescartar, true, backlog == 1 ? "1 pra descartar" : $"{backlog} pra descartar");
            }

            return new EstadoNaTela(
                EstadoDaTela.SugestoesNovas,
                "FALTA VOCÊ",
                backlog == 1
                    ? "O Heimdall escreveu 1 frase. Lê e aprova."
                    : $"O Heimdall escreveu {backlog} frases. Lê e aprova.",
                "Falta você · aprovar frases",
                "Ambar", false,
                AcaoDoSlot.VerEAprovar, true, backlog == 1 ? "1 sugestão nova" : $"{backlog} sugestões novas");
        }

        if (_paradoPeloServidor != null)
        {
            return new EstadoNaTela(
                EstadoDaTela.ParadoPelaCentral,
                "FALTA VOCÊ",
                _paradoPeloServidor,
                "Falta você · a central parou",
                "Ambar", false,
                AcaoDoSlot.Nenhuma, false, contaDeEnvio);
        }

        if (!_automationConsentVerified)
        {
            return new EstadoNaTela(
                EstadoDaTela.SemTermo,
                "APROVADO",
                aindaCarregando ? "Carregando sua conta..." : "Falta a sua autorização.",
                "Aprovado",
                "Aurora", true,
                AcaoDoSlot.Nenhuma, false, contaDeEnvio);
        }

        if (_automationRunning)
        {
            return new EstadoNaTela(
                EstadoDaTela.Ligada,
                "LIGADA",
                "Sai sozinho enquanto o app estiver aberto.",
                "Ligada",
                "Aurora",
                _recepcao?.Ok != true, AcaoDoSlot.Nenhuma, true, contaDeEnvio);
        }

        if (_paradoPelaPessoa)
        {
            // O PAUSAR é só do comentário: o chat continua recebendo.
            return new EstadoNaTela(
                EstadoDaTela.Pausado,
                "PAUSADO POR VOCÊ",
                "Sua conta não comenta. Seu chat continua recebendo.",
                "Pausado",
                "Ink5", true,
                AcaoDoSlot.Voltar, canStart, contaDeEnvio);
        }

        if (canStart)
        {
            return new EstadoNaTela(
                EstadoDaTela.Pronto,
                "PRONTO",
                "Tudo pronto. Liga sozinho em instantes.",
                "Pronto",
                "Aurora", true,
                AcaoDoSlot.Nenhuma, true, contaDeEnvio);
        }

        return new EstadoNaTela(
            EstadoDaTela.Carregando,
            "CONECTANDO",
            "Carregando sua conta...",
            "Conectando",
            "Ink5", false,
            AcaoDoSlot.Nenhuma, false, "");
    }
}
