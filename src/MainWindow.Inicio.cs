using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Threading;
using PrileZo.Data;
using PrileZo.Escuta;
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo;

// -----------------------------------------------------------------------------
// O começo da janela: o que ela guarda e o que liga ao abrir.
// -----------------------------------------------------------------------------
public partial class MainWindow
{
    // ---- configuração, central e porta do login ----
    private readonly LocalConfigStore _configStore;
    private readonly AppConfig _config;
    private readonly OAuthListener _listener = new();
    private ClientPolicy _clientPolicy = new();

    // ---- relógios ----
    private readonly DispatcherTimer _sessionRefreshTimer;
    private readonly DispatcherTimer _automationTimer;
    private readonly DispatcherTimer _saidaTimer;

    // ---- sessão e conta ----
    private VikingUser? _currentUser;
    private string _accountType = "";
    private bool _senderAuthenticated;
    private DateTimeOffset? _sessaoSalvaEm;
    private bool _sessaoAguardandoCentral;
    /// <summary>True until the first answer (or silence) of the central about a kept session.</summary>
    private bool _primeiraTentativaDaSessao = true;
    private bool _restaurandoSessao;
    private bool _refreshingSession;
    private bool _enviandoCadastro;
    private EsperaDaKick _esperandoKick;
    private string? _recadoSemSessao;
    private DateTime? _saidaPedidaEm;
    private bool _subscriptionBlockNoticeShown;
    private bool _abrirAcervo;
    private string? _chavePix;
    private bool _chavePixPedida;
    private bool _fechandoConfirmado;

    // ---- central e rede ----
    private bool? _servidorOk;
    private int _contasNaRede;
    private bool _centralInacessivel;
    private DateTime? _centralMudaDesde;

    // ---- atualização ----
    private AppUpdateInfo? _atualizacao;
    private string _atualizacaoAnunciada = "";
    private string? _atualizacaoPronta;
    private bool _baixandoAtualizacao;

    // ---- automação ----
    private bool _automationRunning;
    private bool _automationConsentVerified;
    private bool _loadingConsentState;
    private bool _termoEspelhado;
    private int _automationRemaining;
    private int _intervaloTotal;
    private string? _avisoDoEnvio;
    private string _motivoDaEspera = "";
    private string? _paradoPeloServidor;
    private CausaDaParada _causaDaParada;
    private bool _paradoPelaPessoa;
    private bool _ligandoSozinho;
    private DateTime? _ultimoEnvioEm;
    private ExtratoResumo? _resumoDeEnvios;
    private readonly List<string> _authorizedChannels = new();

    // ---- diagnóstico ----
    private Recepcao? _recepcao;
    private string? _diagnosticoEmissor;
    private bool _diagnosticando;
    private bool _diagnosticoPendente;
    private DateTime _ultimoDiagnostico = DateTime.MinValue;
    private string? _ultimoDiagnosticoResumo;

    // ---- tela ----
    private EstadoNaTela? _ultimoEstado;
    /// <summary>Null until the first paint, so the first screen is logged too.</summary>
    private EstadoDaTela? _estadoMostrado;
    private AcaoDoSlot _acaoDoSlot;
    private GestoDaColuna _gestoDaColuna;
    private bool _folhaDispensada;
    private string? _papelDesenhado;
    private bool _historyViewActive;
    private bool _camadaAdmAberta;

    // ---- acervo e Heimdall ----
    private MessageRecord? _meuAcervo;
    private DetalheMensagem? _apagarArmado;
    private bool _acervoOcupado;
    private HeimdallEstado? _heimdallEstado;
    /// <summary>Starts true: nothing was loaded yet, so the first message load also brings Heimdall's state.</summary>
    private bool _heimdallPrecisaAtualizar = true;
    private bool _heimdallForaDoAr;
    private bool _heimdallOcupada;
    private bool _heimdallCarregando;
    private bool _lotePendente;
    private int _quantasPedidas;
    private string? _recadoDoHeimdall;
    private OrigemDoRecado _origemDoRecado;
    private bool _pediSozinhoNestaSessao;
    private bool _faixaRecolhidaPelaPessoa;
    private bool _mexendoNaFaixa;

    // ---- escuta, voz e recebidos ----
    private SessaoDeEscuta? _escuta;
    private EnvioDeAudio? _envioDeAudio;
    private FaseDaEscuta _faseDaEscuta;
    private EscutaNaTela? _escutaDoServidor;
    private bool _escutaPedida;
    private bool _escutaJaTentouSozinha;
    private bool _escutaParouPorNaoEstarAoVivo;
    private bool _pausaDaEscutaDoDono;
    private bool _gravandoAceiteDaEscuta;
    private bool _mexendoNaCaixaDoTermo;
    private EscutaNaFaixa? _ultimaEscuta;
    /// <summary>Null until the first paint, so the first listening state is logged too.</summary>
    private EstadoDaEscuta? _estadoDaEscutaMostrado;
    private AcaoDaEscuta _acaoDaEscuta;
    private List<MicrofoneDoSistema> _microfones = new();
    private bool _montandoMicrofones;
    private int _blocosEmVoo;
    private ConsentimentoDaVoz? _consentimentoDaVoz;
    private bool _mexendoNaCaixaDaVoz;
    private bool _gravandoConsentimentoDaVoz;
    private RecebidosUltimos? _recebidos;
    private bool _recebidosOcupado;

    public event PropertyChangedEventHandler? PropertyChanged;

    public MainWindow()
    {
        // A config e a central existem antes da XAML: um handler que dispare enquanto ela monta
        // já encontra as duas.
        _configStore = new LocalConfigStore();
        _config = _configStore.Load();
        _server = new ServerApi { BaseUrl = _config.ServerUrl };

        InitializeComponent();

        // "Tento de novo a cada 10 segundos": o mesmo relógio nota a aprovação e a volta da central.
        _sessionRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _sessionRefreshTimer.Tick += SessionRefreshTimer_Tick;
        // A contagem até o próximo envio anda de 1 em 1 s.
        _automationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _automationTimer.Tick += AutomationTimer_Tick;
        // "Sair desta conta" só vale no segundo clique dentro de 5 s; depois o item desarma.
        _saidaTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _saidaTimer.Tick += (_, _) => DesarmarSaida();
        // Procura versão nova a cada 6 h ("Tento de novo em 6 h").
        var atualizacaoTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        atualizacaoTimer.Tick += AtualizacaoTimer_Tick;
        atualizacaoTimer.Start();

        NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;

        // Sessão guardada só volta se for desta central e tiver dona.
        var guardada = SessaoStore.Carregar();
        if (guardada is not null && guardada.KickUserId > 0 && SessaoStore.MesmoServidor(guardada, _server.BaseUrl))
            _ = RestaurarSessaoAsync(guardada.Token, guardada.SalvoEm, regravar: false);

        _ = TestGlobalServerAsync();
        _ = CheckForUpdatesAsync();
        _ = LoadClientPolicyAsync();
        MontarListaDeMicrofones();
        UpdateUi();
    }

    // ---- valores ----

    private int RequiredAutomationMessageCount => _clientPolicy.RequiredAutomationMessages;
    private int MinMessageLength => _clientPolicy.MinMessageLength;
    private int MaxMessageLength => _clientPolicy.MaxMessageLength;

    /// <summary>
    /// Smallest file accepted as the app's exe. The self-contained single-file exe is tens of MB, so
    /// anything under 5 MB is a cut download or an error page.
    /// </summary>
    private const long PisoDoExe = 5L * 1024 * 1024;

    /// <summary>Smallest height of the phrase lists, however little room the viewport leaves.</summary>
    private const double PisoDasListas = 120;

    /// <summary>The listening term version this exe shows; accepting sends exactly this one.</summary>
    private const string VersaoDoTermoDesteExe = "escuta-v2";

    // Códigos da central para a escuta.
    /// <summary>Listening is held only because the term was not accepted yet.</summary>
    private const string CodigoSemTermo = "sem_termo";
    /// <summary>The central paused listening for everyone today.</summary>
    private const string CodigoTetoGlobal = "teto_global";
    /// <summary>This account used today's listening hours.</summary>
    private const string CodigoTetoDaConta = "teto_da_conta";

    /// <summary>A session lasts TetoDaSessao from when it was saved; null with no session.</summary>
    private DateTimeOffset? SessaoVenceEm => _sessaoSalvaEm + TetoDaSessao;

    /// <summary>True from AvisoDeSessaoVencendo after the session was saved.</summary>
    private bool SessaoVencendo =>
        _sessaoSalvaEm is { } salvo && DateTimeOffset.UtcNow - salvo >= AvisoDeSessaoVencendo;

    /// <summary>The plans page on the central this app talks to.</summary>
    private string EnderecoDosPlanos() => _server.BaseUrl.TrimEnd('/') + "/planos";

    private void Avisar(string propriedade) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propriedade));

    // ---- sessão ----

    /// <summary>
    /// Forgets the session on this machine: the token, its stored copy and what was read for the
    /// account, so nothing of it stays on screen or leaks into the next sign-in.
    /// </summary>
    private void LimparSessaoLocal()
    {
        StopAutomationInternal();
        _sessionRefreshTimer.Stop();
        SoltarOMicrofone();
        SessaoStore.Apagar();
        _server.SessionToken = "";
        _currentUser = null;
        _accountType = "";
        _senderAuthenticated = false;
        _automationConsentVerified = false;
        _termoEspelhado = false;
        _sessaoAguardandoCentral = false;
        _sessaoSalvaEm = null;
        _paradoPeloServidor = null;
        _recepcao = null;
        _diagnosticoEmissor = null;
        _resumoDeEnvios = null;
        _ultimoEnvioEm = null;
        _meuAcervo = null;
        DesarmarConfirmacaoDeApagar();
        _heimdallEstado = null;
        _heimdallPrecisaAtualizar = true;
        _pediSozinhoNestaSessao = false;
        _escutaDoServidor = null;
        _consentimentoDaVoz = null;
        _recebidos = null;
        _chegando.Clear();
        _idsChegando.Clear();
        MyMessagesList.ItemsSource = null;
        HeimdallRascunhosList.ItemsSource = null;

        UpdateUi();
        AplicarEstadoDaEscuta();
        DesenharConsentimentoDaVoz();
    }

    /// <summary>
    /// The central refused the session (401): it is cleared here and the screen asks to sign in
    /// again with <paramref name="recado"/>. Several requests can fail together; only the first ends it.
    /// </summary>
    private void EncerrarSessaoLocal(string recado)
    {
        if (string.IsNullOrWhiteSpace(_server.SessionToken) && _currentUser is null) return;
        _recadoSemSessao = recado;
        Log("Sessão: " + recado);
        LimparSessaoLocal();
    }

    /// <summary>
    /// The central asked to wait (429): the refresh-driven requests hold until then. A shorter wait
    /// never cuts a longer one already running.
    /// </summary>
    private void AguardarLimite(LimiteException limite)
    {
        var ate = DateTime.UtcNow + limite.Esperar;
        if (ate > _proximoRefreshEm) _proximoRefreshEm = ate;
        Log($"Limite: a central pediu para esperar {limite.EsperarSegundos} s. {limite.Message}");
    }

    // ---- ADM ----

    /// <summary>
    /// An admin notice goes to the status card. <paramref name="registrar"/> false when the caller
    /// already logged the detail.
    /// </summary>
    private void MostrarAvisoDoAdm(string texto, bool erro, bool registrar)
    {
        MostrarAvisoDoStatus(texto, erro);
        if (registrar) Log("ADM: " + texto);
    }

    /// <summary>
    /// After the admin lists load or their selection moves, the panel entry shows how many requests
    /// wait, and the account buttons follow the account picked: approve one pending, renew one
    /// approved, set the channel of any.
    /// </summary>
    private void AtualizarBotoesDoAdm()
    {
        if (PainelAdmItem is not null)
            PainelAdmItem.InputGestureText = PendenciasDoAdm();
        var conta = UsersList.SelectedItem as VikingUser;
        ApproveButton.IsEnabled = PendingList.SelectedItem is VikingUser;
        RenewButton.IsEnabled = conta?.Approved == true;
        ChannelButton.IsEnabled = conta is not null;
    }

    /// <summary>
    /// The phrases of the account picked in the users list, as the central holds them, counted
    /// against the required number. With no account picked the list stays empty and says so.
    /// </summary>
    private async Task LoadAdminMessagesAsync()
    {
        if (!IsAdmin()) return;
        var conta = UsersList.SelectedItem as VikingUser;
        try
        {
            var acervos = await _server.MessagesAsync();
            var frases = acervos.FirstOrDefault(a => conta is not null && a.KickUserId == conta.KickUserId)?.Messages
                ?? new List<string>();
            AdminUserMessagesList.ItemsSource = frases;
            AdminMessagesCountText.Text = $"{frases.Count}/{RequiredAutomationMessageCount}";
            if (conta is null)
                MostrarAvisoDoAdm("Escolhe uma conta em USUÁRIOS para ver as frases dela.", false, false);
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (LimiteException limite)
        {
            AguardarLimite(limite);
        }
        catch (Exception ex)
        {
            Log("Mensagens dos usuários: " + ex.Message);
            MostrarAvisoDoAdm("Não consegui carregar as mensagens dos usuários. " + FraseDoErro(ex), true, false);
        }
    }

    // ---- acervo ----

    /// <summary>Drops the armed delete, so no later click deletes from an old picture of the list.</summary>
    private void DesarmarConfirmacaoDeApagar()
    {
        if (_apagarArmado is null) return;
        _apagarArmado.ApagarArmado = false;
        _apagarArmado = null;
    }

    // ---- recebidos ----

    /// <summary>
    /// The received comments show only in the states that receive and once one arrived; otherwise
    /// the list gives way to the empty text for the situation.
    /// </summary>
    private void PintarRecebidos(bool comComentario)
    {
        if (RecebidosList is null || RecebidosVazioText is null) return;
        RecebidosList.ItemsSource ??= _chegando;
        var mostrar = comComentario && _chegando.Count > 0;
        RecebidosList.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
        Linha(RecebidosVazioText, mostrar ? "" : TextoDoVazio());
    }
}
