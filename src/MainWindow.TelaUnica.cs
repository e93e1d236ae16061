using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using PrileZo.Escuta;
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo;

public partial class MainWindow
{
    private readonly ServerApi _server;
    private DateTime _proximoRefreshEm = DateTime.MinValue;
    private string? _recadoDaEscuta;
    private string? _codigoDaEscuta;
    /// <summary>Até quando não se pede os recebidos de novo, se a central ainda não tem a rota.</summary>
    private DateTime _recebidosVoltaEm = DateTime.MinValue;
    /// <summary>A escala atual do halo, para a transição ser contínua.</summary>
    private double _escalaDoHalo = 1;
    /// <summary>
    /// Os comentários recebidos nesta sessão, do mais novo para o mais
    /// antigo. Cresce na ponta de cima a cada refresh e é cortada no fim, no
    /// teto da lista.
    /// </summary>
    private readonly ObservableCollection<ComentarioRecebido> _chegando =
        new ObservableCollection<ComentarioRecebido>();
    /// <summary>Ids já mesclados nesta sessão: o mesmo comentário não entra duas vezes.</summary>
    private readonly HashSet<long> _idsChegando = new HashSet<long>();

    private void AoEventoDaEscuta(EventoDeEscuta evento)
    {
        // A escuta manda evento de outra thread; a tela só pinta na thread do WPF.
        if (!Dispatcher.CheckAccess())
        {
            // Re-posts the same event onto the WPF thread and returns, so the event is handled
            // once and only there.
            Dispatcher.BeginInvoke(new Action(() => AoEventoDaEscuta(evento)));
            return;
        }
        switch (evento.Tipo)
        {
            case TipoDeEvento.Estado:
                _faseDaEscuta = evento.Fase;
                if (evento.Fase == FaseDaEscuta.Pausada)
                    _pausaDaEscutaDoDono = evento.EsperarSegundos <= 0;
                // An empty message keeps the previous note instead of wiping it.
                if (evento.Mensagem.Length > 0) _recadoDaEscuta = evento.Mensagem;
                break;
            case TipoDeEvento.Erro:
                _recadoDaEscuta = evento.Mensagem;
                Log("Escuta: " + evento.Mensagem);
                break;
            // A Desfecho with no Resultado falls to the default case and repaints nothing.
            case TipoDeEvento.Desfecho when evento.Resultado is { } resultado:
                _codigoDaEscuta = resultado.Codigo;
                Log("Escuta: " + resultado.Mensagem);
                // Bloco enviado (ou já enviado): a escuta do servidor é pedida de novo.
                if (resultado.Tipo is DesfechoDoBloco.Aproveitada
                    or DesfechoDoBloco.Descartada)
                    _ = AtualizarEscutaAsync();
                // Porta fechada: a escuta fecha se a live saiu do ar.
                if (resultado.Tipo == DesfechoDoBloco.PortaFechada)
                    _ = FecharEscutaSeSaiuDoArAsync();
                break;
            case TipoDeEvento.Nivel:
                // O nível do som pulsa o halo do botão de microfone.
                PulsarHalo(evento.Rms, evento.Limiar);
                // Level events return before AplicarEstadoDaEscuta, so the full state repaint is
                // skipped for them.
                return;
            case TipoDeEvento.Enviando:
                // A contagem de blocos em voo acende a pastilha de áudio na capa.
                _blocosEmVoo = Math.Max(0, evento.EmVoo);
                PintarPastilhaAudio();
                // Returns early like Nivel: only the audio pill is repainted.
                return;
            default:
                return;
        }
        // Only Estado, Erro and Desfecho-with-result reach this repaint.
        AplicarEstadoDaEscuta();
    }

    /// <summary>
    /// O teto de linhas da lista: o recurso <c>LinhasDaLista</c>, ou 50 se
    /// ele faltar.
    /// </summary>
    private int TetoDaLista
    {
        get
        {
            var teto = TryFindResource("LinhasDaLista");
            // Only a double of 1 or more counts. A boxed int or a string falls back to 50, and
            // fractions truncate, so 12.7 gives 12.
            return teto is double d && d >= 1 ? (int)d : 50;
        }
    }

    /// <summary>
    /// Pede os últimos comentários recebidos pela conta e os funde à lista.
    /// Não pede enquanto o refresh ou a rota ainda estão em espera; se a
    /// central responde 404, tenta de novo só em 5 minutos.
    /// </summary>
    private async Task AtualizarRecebidosAsync()
    {
        // The flag is raised before the first await, so a second call during the request returns
        // here instead of overlapping it.
        if (_recebidosOcupado) return;
        if (_currentUser?.HasAppAccess != true || string.IsNullOrWhiteSpace(_server.SessionToken))
            return;
        // Both waits are checked in UTC, matching how they are set.
        if (DateTime.UtcNow < _proximoRefreshEm) return;
        if (DateTime.UtcNow < _recebidosVoltaEm) return;

        _recebidosOcupado = true;
        try
        {
            var recebidos = await _server.RecebidosUltimosAsync(20);
            _recebidos = recebidos;
            MesclarRecebidos(recebidos.Itens);
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
            // The finally block still clears the busy flag, but this return skips the repaint
            // below.
            return;
        }
        catch (LimiteException e)
        {
            AguardarLimite(e);
        }
        catch (ErroDoServidorException e) when (e.Status == 404)
        {
            // A central ainda não tem a rota: não insiste antes de 5 min.
            _recebidosVoltaEm = DateTime.UtcNow.AddMinutes(5);
            Log("Recebidos: a central ainda não tem a rota; tento de novo em 5 min.");
        }
        catch (Exception e)
        {
            Log("Recebidos: " + e.Message);
        }
        finally
        {
            _recebidosOcupado = false;
        }
        // Reached after success, the rate limit, the 404 and other errors alike.
        PintarTelaUnica();
    }

    /// <summary>
    /// Funde a resposta dos recebidos à lista da janela: comentário que o
    /// servidor já entregou numa resposta anterior não entra de novo só
    /// porque chegou outro depois dele.
    /// </summary>
    private void MesclarRecebidos(IEnumerable<ComentarioRecebido> itens)
    {
        // Ids of 0 or less are dropped. Sorting oldest first and inserting each at index 0 leaves
        // the newest on top. For example, 10:00, 10:02 and 10:01 go in as 10:00, 10:01, 10:02,
        // with 10:02 ending first. New items always sit above older-list items, whatever their
        // time.
        var novos = itens
            .Where(i => i.Id > 0 && !_idsChegando.Contains(i.Id))
            .OrderBy(i => i.Em).ThenBy(i => i.Id);
        foreach (var item in novos)
        {
            _idsChegando.Add(item.Id);
            _chegando.Insert(0, item);
        }
        var teto = TetoDaLista;
        // Trims from the bottom, the oldest end. Each removed id also leaves the set, keeping the
        // set in step with the list.
        while (_chegando.Count > teto)
        {
            var ultimo = _chegando[_chegando.Count - 1];
            _chegando.RemoveAt(_chegando.Count - 1);
            _idsChegando.Remove(ultimo.Id);
        }
    }

    /// <summary>
    /// Pinta a coluna da tela única: o estado da conta, a autorização que
    /// falta ou a escuta, com o gesto do botão, o microfone, a lista de
    /// recebidos e as pastilhas da capa.
    /// </summary>
    private void PintarTelaUnica()
    {
        // These controls are null until the XAML has loaded.
        if (EstadoDaEscutaTexto == null || MicrofoneAnel == null || AcaoDaColuna == null) return;

        var estado = _ultimoEstado;
        var escuta = _ultimaEscuta;
        var comAcesso = _currentUser?.HasAppAccess == true;
        // Three separate consent sources. Any one of them pending puts the column into "FALTA
        // VOCÊ".
        var esperaConsentimentoDaRede = comAcesso && _termoEspelhado
            && ConsentCheck.Visibility == Visibility.Visible && !_automationConsentVerified;
        var esperaTermoDaEscuta = comAcesso && PodeVerAEscuta() && FaltaAceitarOTermo()
            && !TermoEDeOutraVersao();
        var esperaConsentimentoDaVoz = comAcesso && _consentimentoDaVoz is { Texto: not null } cvoz
            && !string.IsNullOrWhiteSpace(cvoz.Versao) && !cvoz.Ligado;
        var esperaConsentimentoAgora = esperaConsentimentoDaRede || esperaTermoDaEscuta
            || esperaConsentimentoDaVoz;
        // Sem nada faltando, a folha dispensada volta a aparecer na próxima falta.
        if (!esperaConsentimentoAgora) _folhaDispensada = false;
        // The network consent card always mirrors the consent checkbox's visibility.
        ConsentimentoDaRedeCard.Visibility = ConsentCheck.Visibility;
        FolhaAutorizar.Visibility = esperaConsentimentoAgora && !_folhaDispensada
            ? Visibility.Visible : Visibility.Collapsed;

        // Nestes estados da conta, a autorização e a escuta mandam na coluna.
        var escutaPodeMandar = estado != null
            && estado.Estado is >= EstadoDaTela.SemTermo and <= EstadoDaTela.Pronto;
        var faseEmAndamento = _faseDaEscuta is FaseDaEscuta.Calibrando or FaseDaEscuta.Ouvindo
            or FaseDaEscuta.Gravando or FaseDaEscuta.Pausada;

        GestoDaColuna gesto = GestoDaColuna.Nenhum;
        string acao = "";
        var acaoLigada = false;
        var botaoPleno = true;
        var dentroDaEscuta = false;
        string rotulo;
        string cor;
        bool ponteirinhoVazado;
        string fraseDaTela;
        // Branch order is the priority. An account state outside the listening ranges wins first,
        // then pending consent, then the listening state, then any account state, then
        // "CONECTANDO".
        if (estado != null && !escutaPodeMandar)
        {
            rotulo = estado.Faixa;
            fraseDaTela = estado.Frase;
            cor = estado.Cor;
            ponteirinhoVazado = estado.Vazado;
            // Nenhuma, Aguardar and Assinar leave the gesture at Nenhum, so the button is hidden.
            if (estado.Acao is not (AcaoDoSlot.Nenhuma or AcaoDoSlot.Aguardar or AcaoDoSlot.Assinar))
            {
                gesto = GestoDaColuna.Slot;
                acao = RotuloDoSlot(estado.Acao);
                acaoLigada = estado.SlotLigado;
            }
        }
        else if (esperaConsentimentoAgora)
        {
            rotulo = "FALTA VOCÊ";
            cor = "Ambar";
            ponteirinhoVazado = false;
            fraseDaTela = esperaTermoDaEscuta && !esperaConsentimentoDaRede
                && !esperaConsentimentoDaVoz
                ? "Falta a autorização do microfone."
                : "Falta a sua autorização.";
            gesto = GestoDaColuna.LerEAutorizar;
            acao = "LER E AUTORIZAR";
            acaoLigada = true;
        }
        else if (escuta != null)
        {
            // A escuta manda na coluna.
            dentroDaEscuta = true;
            rotulo = escuta.Faixa;
            cor = escuta.Cor;
            ponteirinhoVazado = escuta.Vazado;
            // Escutando, a coluna fica sem frase: o halo do microfone basta.
            fraseDaTela = escuta.Estado == EstadoDaEscuta.Escutando ? "" : escuta.Frase;
            // In a running phase the button always offers switching off, whatever escuta.Acao
            // says. It takes the ghost style.
            if (faseEmAndamento)
            {
                gesto = GestoDaColuna.DesligarEscuta;
                acao = "DESLIGAR A ESCUTA";
                acaoLigada = true;
                botaoPleno = false;
            }
            else if (escuta.Acao == AcaoDaEscuta.Ligar)
            {
                gesto = GestoDaColuna.LigarEscuta;
                acao = "LIGAR A ESCUTA";
                acaoLigada = escuta.SlotLigado;
            }
        }
        else if (estado != null)
        {
            rotulo = estado.Faixa;
            fraseDaTela = estado.Frase;
            cor = estado.Cor;
            ponteirinhoVazado = estado.Vazado;
        }
        else
        {
            rotulo = "CONECTANDO";
            fraseDaTela = "Carregando sua conta...";
            cor = "Ink5";
            ponteirinhoVazado = false;
        }

        // A cor do ponteirinho é o token do estado; "Ink5" é a falta de cor.
        var pincel = Pincel(cor);
        // Without a colour, the ring, dot and label each take their own neutral token instead of
        // the state brush.
        var semCor = cor == "Ink5";
        MicrofoneAnel.Stroke = semCor ? Pincel("Line2") : pincel;
        MicrofonePonto.Fill = ponteirinhoVazado
            ? Brushes.Transparent
            : (semCor ? Pincel("Ink5") : pincel);
        MicrofonePonto.Stroke = semCor ? Pincel("Ink5") : pincel;
        MicrofonePonto.StrokeThickness = 1;
        EstadoDaEscutaTexto.Text = rotulo;
        EstadoDaEscutaTexto.Foreground = semCor ? Pincel("Ink2") : pincel;
        Linha(ColunaFrase, fraseDaTela);
        Linha(MicrofoneNomeTexto, dentroDaEscuta
            ? MicrofoneEscolhido()?.Nome ?? "" : "");

        // O halo só aparece escutando e com a animação do sistema ligada.
        var halo = dentroDaEscuta && escuta != null
            && escuta.Estado == EstadoDaEscuta.Escutando
            && SystemParameters.ClientAreaAnimation;
        MicrofoneHalo.Visibility = halo
            ? Visibility.Visible : Visibility.Collapsed;
        // Resets the scale so the halo reappears at rest, not at its last pulse size.
        if (!halo) RepousarHalo();

        // The click dispatches on this stored gesture. The button's label is never consulted.
        _gestoDaColuna = gesto;
        AcaoDaColuna.Content = acao;
        AcaoDaColuna.IsEnabled = acaoLigada;
        AcaoDaColuna.Style = (Style)FindResource(botaoPleno ? "BotaoPrimarioLargo" : "BotaoFantasma");
        AcaoDaColuna.Visibility = gesto == GestoDaColuna.Nenhum ? Visibility.Collapsed : Visibility.Visible;
        // The microphone line shows only inside listening, outside a running phase, and with no
        // consent pending.
        LinhaDoMicrofone.Visibility = dentroDaEscuta && !faseEmAndamento && !esperaConsentimentoAgora
            ? Visibility.Visible : Visibility.Collapsed;

        // With no account state yet, the comment list is still shown.
        var comComentario = estado == null || estado.Estado is EstadoDaTela.Pronto
            or EstadoDaTela.Ligada or EstadoDaTela.ForaDoAr or EstadoDaTela.ComentarioRecebido
            or EstadoDaTela.Recebendo or EstadoDaTela.Carregando;
        PintarRecebidos(comComentario);

        PintarPastilhaAoVivo();
        PintarPastilhaAudio();
    }

    /// <summary>
    /// O texto do vazio da lista: sem conta, assinatura pendente, sem acesso,
    /// fora do ar ou ao vivo sem comentário ainda.
    /// </summary>
    private string TextoDoVazio()
    {
        var user = _currentUser;
        if (user == null) return "Conecta a sua conta para o chat começar a receber.";
        if (user.SubscriptionOverdue) return "Seu chat volta a receber quando a assinatura for confirmada.";
        if (!user.HasAppAccess) return "Seu chat começa a receber quando o ADM liberar.";
        // The comments response takes precedence over the server listening state. When both are
        // null, the text falls through to the live-but-empty message.
        var aoVivo = _recebidos?.AoVivo ?? _escutaDoServidor?.AoVivo;
        if (aoVivo == false) return "Seu chat recebe comentários quando você está ao vivo.";
        return "Nenhum comentário ainda nesta live. A rede comenta enquanto você está no ar.";
    }

    /// <summary>
    /// A pastilha do "AO VIVO" ou "fora do ar" na capa, pelo que o servidor
    /// respondeu; antes da resposta, não aparece. Sem rede ou com a central
    /// caída, vira a pastilha ambar de aviso.
    /// </summary>
    private void PintarPastilhaAoVivo()
    {
        if (PastilhaAoVivo == null) return;
        if (_currentUser == null)
        {
            PastilhaAoVivo.Visibility = Visibility.Collapsed;
            return;
        }
        // An unreachable or silent central overrides the live state. The machine's network
        // availability only picks the label.
        if (_centralInacessivel || _centralMudaDesde.HasValue)
        {
            var semRede = !NetworkInterface.GetIsNetworkAvailable();
            VestirPastilhaAoVivo(selo: false, estiloDoPonto: "PontoAmbar",
                rotulo: semRede ? "sem internet" : "central fora do ar");
            return;
        }
        var aoVivo = _recebidos?.AoVivo ?? _escutaDoServidor?.AoVivo;
        // Hidden until either response has said whether the stream is live.
        if (aoVivo == null)
        {
            PastilhaAoVivo.Visibility = Visibility.Collapsed;
            return;
        }
        if (aoVivo == true)
            VestirPastilhaAoVivo(selo: true, estiloDoPonto: "Ponto", rotulo: "AO VIVO");
        else VestirPastilhaAoVivo(selo: false, estiloDoPonto: "PontoVazado", rotulo: "fora do ar");
    }

    /// <summary>
    /// Veste a pastilha da capa: estilo, ponto e rótulo, como selo ou como
    /// pastilha comum.
    /// </summary>
    private void VestirPastilhaAoVivo(bool selo, string estiloDoPonto, string rotulo)
    {
        PastilhaAoVivo.Style = (Style)FindResource(selo ? "SeloAoVivo" : "Pastilha");
        PastilhaAoVivoPonto.Style = (Style)FindResource(estiloDoPonto);
        // The seal sets local fill and size values. The plain pill clears them, because local
        // values would otherwise keep overriding the style's setters.
        if (selo)
        {
            PastilhaAoVivoPonto.Fill = Pincel("Ink");
            PastilhaAoVivoPonto.Width = 4;
            PastilhaAoVivoPonto.Height = 4;
        }
        else
        {
            PastilhaAoVivoPonto.ClearValue(Shape.FillProperty);
            PastilhaAoVivoPonto.ClearValue(FrameworkElement.WidthProperty);
            PastilhaAoVivoPonto.ClearValue(FrameworkElement.HeightProperty);
        }
        PastilhaAoVivoTexto.Style = (Style)FindResource(selo ? "TextoSelo" : "TextoPastilha");
        PastilhaAoVivoTexto.Text = rotulo;
        PastilhaAoVivo.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A pastilha de áudio na capa: aparece enquanto há blocos em voo para a
    /// central (a contagem vem do evento <c>Enviando</c> da escuta).
    /// </summary>
    private void PintarPastilhaAudio()
    {
        if (PastilhaAudio == null) return;
        PastilhaAudio.Visibility = _blocosEmVoo > 0 && _currentUser != null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Aquieta o halo de volta ao respiro de repouso, sem sacudir.</summary>
    private void RepousarHalo()
    {
        // Skips the transform writes when the halo is already at rest.
        if (MicrofoneHaloEscala == null || _escalaDoHalo == 1) return;
        _escalaDoHalo = 1;
        MicrofoneHaloEscala.ScaleX = 1;
        MicrofoneHaloEscala.ScaleY = 1;
    }

    /// <summary>
    /// Infla o halo conforme o RMS passa da metade do limiar, até 18% maior;
    /// com a animação do sistema desligada, o halo repousa e some.
    /// </summary>
    private void PulsarHalo(double rms, double limiar)
    {
        // Levels are ignored while the halo is hidden, so a hidden halo never scales.
        if (MicrofoneHalo == null || MicrofoneHalo.Visibility != Visibility.Visible) return;
        if (!SystemParameters.ClientAreaAnimation)
        {
            RepousarHalo();
            MicrofoneHalo.Visibility = Visibility.Collapsed;
            return;
        }
        // Intensity is 0 up to half the threshold and reaches 1 at twice the threshold. With a
        // threshold of 0.1, an rms of 0.05 gives scale 1, 0.125 gives 0.5 (scale 1.09), and 0.2 or
        // more gives 1.18. A threshold of 0 or less always gives 0.
        var intensidade = limiar > 0
            ? Math.Clamp((rms - 0.5 * limiar) / (1.5 * limiar), 0, 1)
            : 0;
        var escala = 1 + 0.18 * intensidade;
        // Moves smaller than 0.01 are skipped to avoid rewriting the transform on every level
        // event.
        if (Math.Abs(escala - _escalaDoHalo) < 0.01) return;
        _escalaDoHalo = escala;
        MicrofoneHaloEscala.ScaleX = escala;
        MicrofoneHaloEscala.ScaleY = escala;
    }

    /// <summary>
    /// O quanto de fala foi enviado hoje, pelas horas que o servidor
    /// informa, com o aviso do teto do dia e de quando ele volta.
    /// </summary>
    private string MinutosDeFalaNaQuilha()
    {
        if (_currentUser?.HasAppAccess != true) return "";
        // Missing hours or a cap of 0 or less show nothing.
        if (_escutaDoServidor?.Horas is not { Teto: > 0 } horas) return "";
        if (horas.Usadas <= 0) return "nenhum minuto de fala enviado hoje";
        var texto = $"{EmTempo(horas.Usadas)} de fala enviados hoje";
        // The cap notice appears only once nothing remains. The return time is added only when the
        // server sent one.
        if (horas.Restantes <= 0)
        {
            texto += " · teto do dia atingido";
            if (!string.IsNullOrWhiteSpace(horas.VoltaEm)) texto += " · volta às " + horas.VoltaEm;
        }
        return texto;
    }

    /// <summary>O gesto da coluna de orientação: o clique despacha — o rótulo não manda nada.</summary>
    private void AcaoDaColuna_Click(object sender, RoutedEventArgs e)
    {
        switch (_gestoDaColuna)
        {
            case GestoDaColuna.Slot: Slot_Click(sender, e); break;
            case GestoDaColuna.LigarEscuta: SlotDaEscuta_Click(sender, e); break;
            case GestoDaColuna.DesligarEscuta: DesligarEscuta_Click(sender, e); break;
            case GestoDaColuna.LerEAutorizar:
                // O clique reabre a folha de autorizar.
                _folhaDispensada = false;
                PintarTelaUnica();
                break;
        }
    }

    /// <summary>
    /// O botão fantasma da folha de autorizar dispensa a folha (a coluna
    /// e o botão da coluna continuam) até o estado mudar e faltar de
    /// novo.
    /// </summary>
    private void FecharFolha_Click(object sender, RoutedEventArgs e)
    {
        // Stays dismissed until nothing is pending, since PintarTelaUnica resets the flag then.
        _folhaDispensada = true;
        PintarTelaUnica();
    }

    /// <summary>
    /// Abre a camada <c>CamadaAdm</c> e ajusta o tamanho mínimo da janela
    /// para ela.
    /// </summary>
    private void AbrirCamadaAdm()
    {
        // Ignored for non-admins or before the layer exists.
        if (!IsAdmin() || CamadaAdm == null) return;
        _camadaAdmAberta = true;
        CamadaAdm.Visibility = Visibility.Visible;
        AjustarTamanhoMinimo(true);
    }

    /// <summary>
    /// Fecha a camada <c>CamadaAdm</c> e devolve a janela ao tamanho mínimo
    /// do chat. Destino do botão <c>VoltarDaCamadaAdm</c>.
    /// </summary>
    private void FecharCamadaAdm()
    {
        if (CamadaAdm == null) return;
        _camadaAdmAberta = false;
        // Closing the layer also leaves the history view.
        _historyViewActive = false;
        CamadaAdm.Visibility = Visibility.Collapsed;
        AjustarTamanhoMinimo(false);
    }

    /// <summary>
    /// O botão "VOLTAR" da camada do ADM fecha a camada sem sair da sessão.
    /// </summary>
    private void VoltarDaCamadaAdm_Click(object sender, RoutedEventArgs e) => FecharCamadaAdm();
}
