/*
 * Runs the dashboard's listening ("escuta") feature and the voice-consent card, plus two small
 * helpers that highlight a navigation button and show a single card. AtualizarEscutaAsync and
 * AtualizarConsentimentoDaVozAsync fetch state from _server into _escutaDoServidor and
 * _consentimentoDaVoz, then hand off to the drawing methods. AplicarEstadoDaEscuta builds one
 * state through CalcularEstadoDaEscuta, writes it to every control, and stores the chosen action
 * in _acaoDaEscuta; SlotDaEscuta_Click later dispatches on that action. LigarEscutaAsync and
 * DesligarEscutaAsync own the SessaoDeEscuta/EnvioDeAudio pair and keep _config.EscutaLigada saved
 * so listening can come back on its own. The _mexendo* flags mute checkbox handlers during
 * programmatic changes, and the _gravando* flags block a second write while one is pending.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Gives "NavAtivo" to the button whose name matches destination, ignoring case, and "NavItem"
    /// to the other three. For example, "users" highlights UsersNavButton, and a name outside the
    /// four leaves every button inactive.
    /// </summary>
    private void SetActiveNavigation(string destination)
    {
        foreach (var (name, button) in new[] { ("Dashboard", DashboardNavButton), ("Users", UsersNavButton), ("AdminMessages", AdminMessagesTabButton), ("History", HistoryNavButton) })
        {
            button.Style = (Style)FindResource(string.Equals(name, destination, StringComparison.OrdinalIgnoreCase) ? "NavAtivo" : "NavItem");
        }
    }

    /// <summary>
    /// Collapses all seven cards and then shows the given one across a 2×2 span from row 0, column
    /// 0 of its grid. The chosen card fills the area wherever it sat before, and a card outside the
    /// list is still shown.
    /// </summary>
    private void ShowSingleCard(Border card)
    {
        DashboardCard.Visibility = Visibility.Collapsed;
        ChatCard.Visibility = Visibility.Collapsed;
        UsersCard.Visibility = Visibility.Collapsed;
        MessagesCard.Visibility = Visibility.Collapsed;
        AdminMessagesCard.Visibility = Visibility.Collapsed;
        AutomationCard.Visibility = Visibility.Collapsed;
        SubscriptionBlockCard.Visibility = Visibility.Collapsed;

        card.Visibility = Visibility.Visible;
        Grid.SetRow(card, 0);
        Grid.SetColumn(card, 0);
        Grid.SetRowSpan(card, 2);
        Grid.SetColumnSpan(card, 2);
    }

    #region Escuta

    // Pergunta ao servidor como está a escuta de hoje. Se ela estava ligada
    // quando o programa fechou, tenta religar uma vez, sozinha.
    private async Task AtualizarEscutaAsync()
    {
        // Without app access the server state is dropped and the block is redrawn. Because
        // PodeVerAEscuta is false on null, AplicarEstadoDaEscuta hides the block and stops any
        // open session.
        if (_currentUser?.HasAppAccess != true)
        {
            _escutaDoServidor = null;
            _escutaPedida = false;
            AplicarEstadoDaEscuta();
            return;
        }

        try
        {
            var escutaDeHoje = await _server.EscutaDeHojeAsync();
            // If the call at 59 throws, this assignment is skipped and _escutaDoServidor keeps its
            // previous value for the redraw below.
            _escutaDoServidor = escutaDeHoje.Escuta;
            var horasNaEscuta = _escutaDoServidor?.Horas;
            // Only a positive ceiling rewrites the term sentence; with no Horas or Teto 0, the
            // sentence already shown stays as it is.
            if (horasNaEscuta is not null && horasNaEscuta.Teto > 0)
            {
                // O texto do termo que o servidor entregou diz o que de fato o
                // operador contratou, não o mais generoso dos pacotes.
                TermoLimiteText.Text = FraseDoLimiteDoTermo(horasNaEscuta.Teto);
            }
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
            return;
        }
        catch (LimiteException erro)
        {
            // A rate-limit or other error does not return: the method still marks the state as
            // requested and redraws with whatever was last stored. Only an expired session stops
            // it.
            AguardarLimite(erro);
        }
        catch (Exception erro)
        {
            Log($"Escuta: {erro.Message}");
        }

        _escutaPedida = true;
        AplicarEstadoDaEscuta();
        AtualizarQuilha();

        // The flag is set before the await, so a second refresh arriving while this one is
        // connecting does not start another attempt. Nothing in this file clears it, so the
        // automatic reconnect is tried at most once.
        if (_config.EscutaLigada && _escuta is null && !_escutaJaTentouSozinha)
        {
            _escutaJaTentouSozinha = true;
            Log("Escuta: religando sozinha, como estava quando você fechou.");
            await LigarEscutaAsync();
        }
    }

    /// <summary>
    /// Follows the same pattern as AtualizarEscutaAsync: without access it clears and redraws, and
    /// on a limit or other error it keeps the last consent and redraws it.
    /// </summary>
    private async Task AtualizarConsentimentoDaVozAsync()
    {
        if (_currentUser?.HasAppAccess != true)
        {
            _consentimentoDaVoz = null;
            DesenharConsentimentoDaVoz();
            return;
        }

        try
        {
            _consentimentoDaVoz = await _server.ConsentimentoDaVozAsync();
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
            return;
        }
        catch (LimiteException erro)
        {
            AguardarLimite(erro);
        }
        catch (Exception erro)
        {
            Log($"Autorização da voz: {erro.Message}");
        }

        DesenharConsentimentoDaVoz();
    }

    /// <summary>
    /// Hides the card when there is no text or the version is blank, so the operator is never asked
    /// to authorize an unidentified text. Otherwise it rebuilds the blocks: each title uses the
    /// "Rotulo" style with a 12-pixel top margin, and its items get "· " with 5 pixels above the
    /// first and 3 above the rest.
    /// </summary>
    private void DesenharConsentimentoDaVoz()
    {
        var consentimento = _consentimentoDaVoz;
        if (consentimento?.Texto is null || string.IsNullOrWhiteSpace(consentimento.Versao))
        {
            ConsentimentoDaVozCard.Visibility = Visibility.Collapsed;
            PintarTelaUnica();
            return;
        }

        ConsentimentoTituloText.Text = consentimento.Texto.Titulo;
        ConsentimentoResumoText.Text = consentimento.Texto.Resumo;
        ConsentimentoBlocosPanel.Children.Clear();
        foreach (var bloco in consentimento.Texto.Blocos)
        {
            ConsentimentoBlocosPanel.Children.Add(new TextBlock { Text = bloco.Titulo, Style = (Style)FindResource("Rotulo"), Margin = new Thickness(0, 12, 0, 0) });
            var primeiro = true;
            foreach (var item in bloco.Itens)
            {
                ConsentimentoBlocosPanel.Children.Add(new TextBlock { Text = "· " + item, Style = (Style)FindResource("Nota"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, primeiro ? 5 : 3, 0, 0) });
                primeiro = false;
            }
        }

        // Setting IsChecked raises ConsentimentoDaVoz_Changed. Without this flag, merely redrawing
        // the card would send an authorization or withdrawal to the server.
        _mexendoNaCaixaDaVoz = true;
        ConsentimentoDaVozCheck.IsChecked = consentimento.Ligado;
        _mexendoNaCaixaDaVoz = false;

        // Three cases: Ligado means authorized now; not Ligado but Aceito means it was read and
        // later withdrawn; neither means it was never given.
        ConsentimentoEstadoText.Text = consentimento.Ligado
            ? "Autorizado. Desmarque quando quiser: a sua conta volta na hora a postar só o que você escreveu."
            : consentimento.Aceito
                ? "Você já leu este texto e retirou a autorização. A sua conta está postando só o que você escreveu."
                : "Sem esta autorização, a sua conta posta só as frases que você mesmo escreveu.";

        ConsentimentoDaVozCard.Visibility = Visibility.Visible;
        PintarTelaUnica();
    }

    /// <summary>
    /// Checkbox handler. It writes only the box's new value, then refetches so the card shows what
    /// the server recorded rather than what was clicked.
    /// </summary>
    private async void ConsentimentoDaVoz_Changed(object sender, RoutedEventArgs e)
    {
        if (_mexendoNaCaixaDaVoz || _gravandoConsentimentoDaVoz)
        {
            return;
        }

        var marcado = ConsentimentoDaVozCheck.IsChecked == true;
        var versao = _consentimentoDaVoz?.Versao ?? "";
        // Checking with no known version would authorize an unknown text, so the box is reverted
        // quietly and the consent is fetched again instead.
        if (marcado && string.IsNullOrWhiteSpace(versao))
        {
            _mexendoNaCaixaDaVoz = true;
            ConsentimentoDaVozCheck.IsChecked = false;
            _mexendoNaCaixaDaVoz = false;
            await AtualizarConsentimentoDaVozAsync();
            return;
        }

        // The flag and the disabled box stop a second click from sending while this one is
        // pending. The refetch at 195 also runs while the flag is still set.
        _gravandoConsentimentoDaVoz = true;
        ConsentimentoDaVozCheck.IsEnabled = false;
        try
        {
            if (marcado)
            {
                // A versão vai junto, para que a autorização seja a do texto que o
                // operador de fato leu.
                await _server.AutorizarVozAsync(versao);
            }
            else
            {
                await _server.RetirarVozAsync();
            }
            await AtualizarConsentimentoDaVozAsync();
        }
        catch (SessaoVencidaException)
        {
            // The finally block still runs on this return, so the box is re-enabled even after the
            // session ends.
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
            return;
        }
        catch (Exception erro)
        {
            MostrarAvisoDoStatus(marcado
                ? "Não consegui registrar a autorização agora. Tenta de novo em instantes."
                : "Não consegui retirar a autorização agora. Tenta de novo em instantes.", erro: true);
            Log($"Autorização da voz: {erro.Message}");
            // After a failed write, refetching puts the box back to the server's actual state
            // instead of leaving the unsaved click showing.
            await AtualizarConsentimentoDaVozAsync();
        }
        finally
        {
            _gravandoConsentimentoDaVoz = false;
            ConsentimentoDaVozCheck.IsEnabled = true;
        }
    }

    // O limite de horas do termo, escrito com o teto que o servidor mandou
    // para o pacote que o operador de fato contratou.
    private static string FraseDoLimiteDoTermo(double teto)
    {
        // A whole value prints as an integer, so 2 gives "2 horas". A fractional value keeps one
        // decimal with the current culture's separator, so 1.5 prints as 1.5 or 1,5. Only exactly
        // 1 takes the singular "hora", so 0.5 still reads "horas".
        var conta = teto == Math.Floor(teto)
            ? ((int)teto).ToString()
            : teto.ToString("0.#", CultureInfo.CurrentCulture);
        var unidade = teto == 1d ? "hora" : "horas";
        return $"O plano inclui até {conta} {unidade} de escuta por dia. Passando disso, a escuta pausa e volta no dia seguinte. O resto do plano continua funcionando normal.";
    }

    // Diz se a linha de ouvir deve ficar de pé: quando a escuta está liberada,
    // ou quando o que falta é só o termo.
    private bool PodeVerAEscuta()
    {
        var escutaDeHoje = _escutaDoServidor;
        // A null status hides the block. Matching CodigoSemTermo keeps the block visible even when
        // Liberada is false, so the term card has somewhere to appear.
        return escutaDeHoje is not null && (escutaDeHoje.Liberada || string.Equals(escutaDeHoje.Code, CodigoSemTermo, StringComparison.Ordinal));
    }

    private bool FaltaAceitarOTermo()
    {
        var termo = _escutaDoServidor?.Termo;
        // True only when a term exists, is required, and has no acceptance recorded.
        return termo is not null && termo.Exigido && termo.Aceite is null;
    }

    private bool TermoEDeOutraVersao()
    {
        var versaoNoAr = (_escutaDoServidor?.Termo?.Versao ?? "").Trim();
        // The trimmed server version is compared ordinally with the version this build displays. A
        // blank or missing server version never counts as different.
        return versaoNoAr.Length > 0 && !string.Equals(versaoNoAr, VersaoDoTermoDesteExe, StringComparison.Ordinal);
    }

    // Consulta de uma vez. true ao vivo, false fora do ar, null quando não deu
    // para saber. Só a sessão vencida passa adiante.
    private async Task<bool?> ChecarSeEstouAoVivoAsync()
    {
        // Callers act only on an explicit false, so "couldn't tell" (null, including a response
        // without Escuta) neither blocks starting nor closes a running session.
        if (_currentUser is null)
        {
            return null;
        }

        try
        {
            var escutaDeHoje = await _server.EscutaDeHojeAsync();
            return escutaDeHoje.Escuta?.AoVivo;
        }
        catch (SessaoVencidaException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    // O único lugar do dashboard que sabe dizer se a escuta está ligada, o que
    // falta, e qual é a ação. A faixa, o botão do slot, a linha das horas e o
    // cartão do termo não decidem nada: todos leem o que este método calcula.
    private void AplicarEstadoDaEscuta()
    {
        // Skips while the named controls are still null, since every line below writes to them.
        if (BlocoDaEscuta is null || EscutaNome is null)
        {
            return;
        }

        var escutaVisivel = PodeVerAEscuta();
        BlocoDaEscuta.Visibility = escutaVisivel ? Visibility.Visible : Visibility.Collapsed;
        if (!escutaVisivel)
        {
            // When the block is hidden, a running session is stopped without waiting.
            // DesligarEscutaAsync redraws again at its end, and by then _escuta is null, so this
            // branch does not repeat.
            if (_escuta is not null && _faseDaEscuta != PrileZo.Escuta.FaseDaEscuta.Parada)
            {
                _ = DesligarEscutaAsync();
            }

            TermoDaEscutaCard.Visibility = Visibility.Collapsed;
            AjustarLinhasDoDashboard();
            // Cleared so anything reading _ultimaEscuta sees no state while the block is hidden.
            _ultimaEscuta = null;
            PintarTelaUnica();
            return;
        }

        // O cartão do termo aparece enquanto o operador ainda não aceitou esta
        // versão; estando ela em dia, some.
        var cartaoDoTermoAparece = FaltaAceitarOTermo() && !TermoEDeOutraVersao();
        TermoDaEscutaCard.Visibility = cartaoDoTermoAparece ? Visibility.Visible : Visibility.Collapsed;
        AjustarLinhasDoDashboard();

        // The box shows checked whenever the card is hidden. The flag keeps this assignment from
        // reaching TermoDaEscuta_Changed, and the box is disabled while an acceptance is being
        // saved.
        _mexendoNaCaixaDoTermo = true;
        TermoDaEscutaCheck.IsChecked = !cartaoDoTermoAparece;
        TermoDaEscutaCheck.IsEnabled = !_gravandoAceiteDaEscuta;
        _mexendoNaCaixaDoTermo = false;

        var estado = CalcularEstadoDaEscuta();
        var tom = Pincel(estado.Cor);
        // In the neutral "Ink5" tone, the name text uses the darker "Ink2" brush so it stays
        // readable, while the dot keeps the tone.
        var tomEhNeutro = estado.Cor == "Ink5";
        _ultimaEscuta = estado;

        FaixaDaEscuta.Style = (Style)FindResource(estado.Cor == "Aurora" ? "FaixaAurora"
            : estado.Cor == "Ambar" ? "FaixaAmbar"
            : "Faixa");

        EscutaNome.Text = estado.Faixa;
        EscutaNome.Foreground = tomEhNeutro ? Pincel("Ink2") : tom;
        EscutaFrase.Text = estado.Frase;

        // Vazado draws only the outline of the dot, which the off, paused, off-air and calibrating
        // states use.
        EscutaPonto.Fill = estado.Vazado ? Brushes.Transparent : tom;
        EscutaPonto.Stroke = tom;
        EscutaPonto.StrokeThickness = 1;

        EscutaDireita.Text = estado.Direita;
        EscutaDireita.Visibility = estado.Direita.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        _acaoDaEscuta = estado.Acao;
        EscutaButton.Content = estado.Acao switch
        {
            AcaoDaEscuta.Ligar => "LIGAR A ESCUTA",
            AcaoDaEscuta.Pausar => "PAUSAR",
            AcaoDaEscuta.Voltar => "VOLTAR",
            _ => ""
        };
        // SlotLigado enables the button. The Acao value alone decides whether the button is shown
        // at all.
        EscutaButton.IsEnabled = estado.SlotLigado;
        // Em estado que é só leitura (teto atingido, sem microfone, termo de
        // outra versão) o slot não mostra botão nenhum.
        EscutaButton.Visibility = estado.Acao == AcaoDaEscuta.Nenhuma ? Visibility.Collapsed : Visibility.Visible;

        // The off button is shown in every phase except Parada and ErroDeMicrofone. The microphone
        // picker is locked during those same phases, so the device cannot change under an open
        // session.
        var abertoOuPausado = _faseDaEscuta is not (PrileZo.Escuta.FaseDaEscuta.Parada or PrileZo.Escuta.FaseDaEscuta.ErroDeMicrofone);
        DesligarEscutaButton.Visibility = abertoOuPausado ? Visibility.Visible : Visibility.Collapsed;
        MicrofoneBox.IsEnabled = !abertoOuPausado;

        EscutaHorasText.Text = LinhaDasHoras();

        // Só vai para o log quando a situação de fato muda.
        if (_estadoDaEscutaMostrado != estado.Estado)
        {
            _estadoDaEscutaMostrado = estado.Estado;
            Log($"Escuta: {estado.Faixa} · {estado.Frase}");
        }
        PintarTelaUnica();
    }

    // Ordem em que a faixa acende. A de teto vem antes de todo o resto: a escuta do dia acabar
    // não é defeito do aparelho.
    private EscutaNaFaixa CalcularEstadoDaEscuta()
    {
        var horas = _escutaDoServidor?.Horas;
        var microfone = MicrofoneEscolhido();
        var nomeDoMicrofone = microfone?.Nome ?? "";

        // O teto manda a mensagem, vindo de onde vier: o contador da conta ou a escuta
        // que a central recusou por esse limite.
        if ((horas is { Teto: > 0, Restantes: <= 0 })
            || string.Equals(_codigoDaEscuta, CodigoTetoDaConta, StringComparison.Ordinal))
        {
            // When the branch fires from the code alone, horas can be null. The null-conditional
            // then makes the check true, so horas.VoltaEm is read only when horas exists.
            var volta = string.IsNullOrWhiteSpace(horas?.VoltaEm) ? "" : $" Volta às {horas.VoltaEm}.";
            return new EscutaNaFaixa(EstadoDaEscuta.TetoAtingido, "TETO DE HOJE ATINGIDO", $"Você usou as horas de escuta de hoje.{volta} O resto do plano continua funcionando normal.", "Ambar", false, AcaoDaEscuta.Nenhuma, false, "");
        }

        if (_microfones.Count == 0)
        {
            return new EscutaNaFaixa(EstadoDaEscuta.SemMicrofone, "SEM MICROFONE", "O Windows não está vendo microfone nenhum. Conecta um e liga de novo.", "Ambar", false, AcaoDaEscuta.Nenhuma, false, "");
        }

        if (TermoEDeOutraVersao())
        {
            return new EscutaNaFaixa(EstadoDaEscuta.TermoDeOutraVersao, "ATUALIZE O APLICATIVO",
                "O termo da escuta mudou e esta versão do Asgard Chat ainda mostra o texto antigo. Atualiza o aplicativo para ler o novo e autorizar.", "Ambar", false, AcaoDaEscuta.Nenhuma, false, "");
        }

        if (FaltaAceitarOTermo())
        {
            return new EscutaNaFaixa(EstadoDaEscuta.SemTermo, "FALTA VOCÊ", _gravandoAceiteDaEscuta ? "Guardando a sua autorização na central..." : "Falta a autorização do microfone.", "Ambar", false, AcaoDaEscuta.Ligar, false, "");
        }

        if (_faseDaEscuta == PrileZo.Escuta.FaseDaEscuta.ErroDeMicrofone)
        {
            return new EscutaNaFaixa(EstadoDaEscuta.ErroDeMicrofone, "MICROFONE COM PROBLEMA", _recadoDaEscuta.Length > 0 ? _recadoDaEscuta : "O microfone parou. Liga de novo.", "Ambar", false, AcaoDaEscuta.Ligar, true, "");
        }

        // The off-air flag counts only once the session has stopped, so a live session is never
        // relabelled by a stale flag.
        if (_escutaParouPorNaoEstarAoVivo && _faseDaEscuta == PrileZo.Escuta.FaseDaEscuta.Parada)
        {
            return new EscutaNaFaixa(EstadoDaEscuta.ForaDoAr, "SUA LIVE NÃO ESTÁ NO AR", "A escuta só funciona durante a live. Entra ao vivo na KICK e liga de novo.", "Ink5", true, AcaoDaEscuta.Ligar, true, "");
        }

        // A pause the owner did not ask for counts as the server's refusal. It offers no action,
        // so the operator cannot resume it from the slot.
        if (_faseDaEscuta == PrileZo.Escuta.FaseDaEscuta.Pausada && !_pausaDaEscutaDoDono)
        {
            var recado = _recadoDaEscuta.Length > 0 ? _recadoDaEscuta : "A central pediu para esperar antes do próximo trecho.";
            if (string.Equals(_codigoDaEscuta, CodigoTetoGlobal, StringComparison.Ordinal))
            {
                recado = "A escuta está pausada na central por hoje. O resto do plano continua funcionando normal.";
            }
            return new EscutaNaFaixa(EstadoDaEscuta.CentralRecusou, "A CENTRAL RECUSOU", recado, "Ambar", false, AcaoDaEscuta.Nenhuma, false, nomeDoMicrofone);
        }

        if (_faseDaEscuta is PrileZo.Escuta.FaseDaEscuta.Ouvindo or PrileZo.Escuta.FaseDaEscuta.Gravando)
        {
            return new EscutaNaFaixa(EstadoDaEscuta.Escutando, "OUVINDO VOCÊ", "Ouvindo o seu microfone. Silêncio não é enviado, e o áudio não fica gravado.", "Aurora", false, AcaoDaEscuta.Pausar, true, nomeDoMicrofone);
        }

        if (_faseDaEscuta == PrileZo.Escuta.FaseDaEscuta.Calibrando)
        {
            return new EscutaNaFaixa(EstadoDaEscuta.Calibrando, "CALIBRANDO", "Medindo o barulho da sua sala para saber o que é fala. Uns segundos.", "Aurora", true, AcaoDaEscuta.Pausar, true, nomeDoMicrofone);
        }

        if (_faseDaEscuta == PrileZo.Escuta.FaseDaEscuta.Pausada)
        {
            return new EscutaNaFaixa(EstadoDaEscuta.Pausada, "PAUSADA", "O microfone continua aberto e nada é enviado. Volta quando você quiser.", "Ink5", true, AcaoDaEscuta.Voltar, true, nomeDoMicrofone);
        }

        // This is the fallback, including a stopped session with none of the conditions above.
        return new EscutaNaFaixa(EstadoDaEscuta.Desligada, "ESCUTA DESLIGADA", "Liga para o seu chat comentar o que você falar na live.", "Ink5", true, AcaoDaEscuta.Ligar, true, "");
    }

    // A linha pequena do dashboard. Vazia se a conta não tiver escuta.
    private string LinhaDasHoras()
    {
        // For example, with Teto 2, Usadas 1.25 and Restantes 0.75, the line reads "escutou 1h15
        // de 2 h hoje · faltam 45 min".
        var horasNaEscuta = _escutaDoServidor?.Horas;
        if (horasNaEscuta is null || horasNaEscuta.Teto <= 0)
        {
            return "";
        }

        var teto = EmTempo(horasNaEscuta.Teto);
        if (horasNaEscuta.Restantes <= 0)
        {
            var volta = string.IsNullOrWhiteSpace(horasNaEscuta.VoltaEm) ? "" : $" · volta às {horasNaEscuta.VoltaEm}";
            return $"escutou {EmTempo(horasNaEscuta.Usadas)} de {teto} hoje · teto do dia atingido{volta}";
        }

        if (horasNaEscuta.Usadas <= 0)
        {
            return $"nenhum minuto escutado hoje · teto de {teto} por dia";
        }

        return $"escutou {EmTempo(horasNaEscuta.Usadas)} de {teto} hoje · faltam {EmTempo(horasNaEscuta.Restantes)}";
    }

    private static string EmTempo(double horas)
    {
        // Negative values are clamped to 0 and then rounded to the nearest minute. So 1.5 gives
        // "1h30", 2 gives "2 h", 0.25 gives "15 min", and 0.004 gives "0 min".
        var minutos = (int)Math.Round(Math.Max(0d, horas) * 60d);
        var hora = minutos / 60;
        var resto = minutos % 60;
        if (hora == 0)
        {
            return $"{resto} min";
        }

        return resto == 0 ? $"{hora} h" : $"{hora}h{resto:00}";
    }

    private void MontarListaDeMicrofones()
    {
        if (MicrofoneBox is null)
        {
            return;
        }

        // The flag mutes MicrofoneBox_SelectionChanged while the list is rebuilt; otherwise the
        // automatic selection would be saved as the user's choice.
        _montandoMicrofones = true;
        try
        {
            _microfones = PrileZo.Escuta.CapturaDoMicrofone.Listar().ToList();
            MicrofoneBox.ItemsSource = _microfones;

            var guardado = _microfones.FirstOrDefault(m => m.Indice == _config.MicrofoneDaEscuta);
            // A saved index that no longer exists is reset to -1 and saved once. The selection
            // then falls back to the first device, or to null when there is none.
            if (guardado is null && _config.MicrofoneDaEscuta != -1)
            {
                _config.MicrofoneDaEscuta = -1;
                _configStore.Save(_config);
            }

            MicrofoneBox.SelectedItem = guardado ?? _microfones.FirstOrDefault();
        }
        finally
        {
            _montandoMicrofones = false;
        }
    }

    /// <summary>
    /// Falls back to the first device when nothing is selected, and returns null only when the list
    /// is empty.
    /// </summary>
    private PrileZo.Escuta.MicrofoneDoSistema MicrofoneEscolhido()
        => MicrofoneBox?.SelectedItem as PrileZo.Escuta.MicrofoneDoSistema ?? _microfones.FirstOrDefault();

    private void MicrofoneBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_montandoMicrofones)
        {
            return;
        }

        if (MicrofoneBox?.SelectedItem is not PrileZo.Escuta.MicrofoneDoSistema escolhido)
        {
            return;
        }

        // Saves the device's index, which LigarEscutaAsync passes to CapturaDoMicrofone.Fabricar
        // on the next start.
        _config.MicrofoneDaEscuta = escolhido.Indice;
        _configStore.Save(_config);
        Log($"Escuta: microfone escolhido, {escolhido.Nome}.");
        AplicarEstadoDaEscuta();
    }

    // Caixa do termo. Só faz algo na hora de MARCAR: guarda o aceite desta
    // versão na central. Desmarcar não desfaz o aceite registrado; só
    // redesenha o estado da escuta.
    private async void TermoDaEscuta_Changed(object sender, RoutedEventArgs e)
    {
        if (_mexendoNaCaixaDoTermo || _gravandoAceiteDaEscuta)
        {
            return;
        }

        if (TermoDaEscutaCheck.IsChecked != true)
        {
            AplicarEstadoDaEscuta();
            return;
        }

        // With no version on the server there is nothing to accept against, so the box is reverted
        // and the status is fetched again.
        var versao = _escutaDoServidor?.Termo?.Versao ?? "";
        if (string.IsNullOrWhiteSpace(versao))
        {
            _mexendoNaCaixaDoTermo = true;
            TermoDaEscutaCheck.IsChecked = false;
            _mexendoNaCaixaDoTermo = false;
            await AtualizarEscutaAsync();
            return;
        }

        // Este exe mostra uma versão fixa do termo. Se a que está em vigor é
        // outra, marcar a caixa assinaria o texto antigo: nada é enviado e o
        // operador é avisado para atualizar.
        if (TermoEDeOutraVersao())
        {
            _mexendoNaCaixaDoTermo = true;
            TermoDaEscutaCheck.IsChecked = false;
            _mexendoNaCaixaDoTermo = false;
            MostrarAvisoDoStatus("O termo da escuta mudou. Atualiza o Asgard Chat para ler o texto novo e autorizar.", erro: true);
            Log($"Escuta: termo em vigor é {versao} e este aplicativo mostra {VersaoDoTermoDesteExe}; aceite não enviado.");
            AplicarEstadoDaEscuta();
            return;
        }

        // The redraw while the flag is set shows "Guardando..." on the band and disables the box.
        _gravandoAceiteDaEscuta = true;
        AplicarEstadoDaEscuta();
        try
        {
            // At this point the server's version matches this build's, because TermoEDeOutraVersao
            // was false and a blank version already returned above.
            await _server.AceitarTermoDaEscutaAsync(VersaoDoTermoDesteExe);
            Log("Escuta: termo escuta-v2 aceito e guardado na central.");
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
            return;
        }
        catch (Exception erro)
        {
            MostrarAvisoDoStatus(FraseDaCentral(erro), erro: true);
            Log($"Escuta: não consegui guardar o termo. {erro.Message}");
        }
        finally
        {
            // The flag is cleared before the refresh below, so the final redraw enables the box
            // again. An expired session returns before that refresh.
            _gravandoAceiteDaEscuta = false;
        }
        await AtualizarEscutaAsync();
    }

    // É o único botão do slot do dashboard e não vê o nome do estado: vira o
    // que o AplicarEstadoDaEscuta tiver dito por último.
    private async void SlotDaEscuta_Click(object sender, RoutedEventArgs e)
    {
        switch (_acaoDaEscuta)
        {
            case AcaoDaEscuta.Ligar:
                // The flag is saved before trying, so it stays true even if LigarEscutaAsync
                // returns early; AtualizarEscutaAsync later uses it for its single reconnect.
                _config.EscutaLigada = true;
                _configStore.Save(_config);
                await LigarEscutaAsync();
                break;
            case AcaoDaEscuta.Pausar:
                // Marking the pause as the owner's keeps CalcularEstadoDaEscuta from reading it as
                // a server refusal.
                _pausaDaEscutaDoDono = true;
                _escuta?.Pausar("Pausada por você.");
                break;
            case AcaoDaEscuta.Voltar:
                _pausaDaEscutaDoDono = false;
                _escuta?.Voltar();
                break;
        }
    }

    private async void DesligarEscuta_Click(object sender, RoutedEventArgs e)
    {
        await DesligarEscutaAsync();
    }

    /// <summary>
    /// Starts only when the block is visible, the term is accepted and the version matches. Each
    /// refusal below redraws rather than failing silently.
    /// </summary>
    private async Task LigarEscutaAsync()
    {
        if (!PodeVerAEscuta() || FaltaAceitarOTermo() || TermoEDeOutraVersao())
        {
            return;
        }

        var microfone = MicrofoneEscolhido();
        if (microfone is null)
        {
            // No device found: the list is rebuilt, in case one appeared, and the band redraws,
            // possibly as "SEM MICROFONE".
            MontarListaDeMicrofones();
            AplicarEstadoDaEscuta();
            return;
        }

        // Sem consultar antes, Ligar abriria o microfone com a live fora do ar
        // e nada aconteceria, em silêncio.
        bool? aoVivo;
        try
        {
            aoVivo = await ChecarSeEstouAoVivoAsync();
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
            return;
        }

        // Only an explicit false stops the start; an unknown answer lets it go ahead.
        if (aoVivo == false)
        {
            _escutaParouPorNaoEstarAoVivo = true;
            AplicarEstadoDaEscuta();
            return;
        }

        _escutaParouPorNaoEstarAoVivo = false;
        // Any previous session and sender are closed first, so two sessions never hold the
        // microphone at once.
        await DesligarEscutaAsync();
        // Closing the earlier session recorded listening as off; the one starting now stays on.
        _config.EscutaLigada = true;
        _configStore.Save(_config);

        // The sender takes the server URL and the current session token, and is stored so
        // DesligarEscutaAsync or SoltarOMicrofone can dispose of it.
        var envio = new PrileZo.Escuta.EnvioDeAudio(registrar: Log)
        {
            BaseUrl = _config.ServerUrl,
            SessionToken = _server.SessionToken
        };
        _envioDeAudio = envio;

        _escuta = new PrileZo.Escuta.SessaoDeEscuta(
            PrileZo.Escuta.CapturaDoMicrofone.Fabricar(microfone.Indice),
            amostras => envio.EnviarBlocoAsync(amostras),
            evento => AoEventoDaEscuta(evento));

        // Message, code and owner pause are cleared before starting, so values from the previous
        // session do not affect the new band.
        _recadoDaEscuta = "";
        _codigoDaEscuta = "";
        _pausaDaEscutaDoDono = false;
        Log($"Escuta: abrindo {microfone.Nome}.");
        await _escuta.LigarAsync();
    }

    private async Task DesligarEscutaAsync()
    {
        // The fields are cleared before the await, so any handler running meanwhile sees no
        // session and cannot pause or stop it a second time.
        var escuta = _escuta;
        var envio = _envioDeAudio;
        _escuta = null;
        _envioDeAudio = null;

        if (escuta is not null)
        {
            await escuta.DesligarAsync();
        }
        envio?.Dispose();

        _faseDaEscuta = PrileZo.Escuta.FaseDaEscuta.Parada;
        _pausaDaEscutaDoDono = false;
        _recadoDaEscuta = "";

        // Stopping by hand records listening as off, so the next launch does not turn it back on.
        _config.EscutaLigada = false;
        _configStore.Save(_config);
        AplicarEstadoDaEscuta();
    }

    // Solta o microfone sem esperar que ele feche e sem mexer no config.
    private void SoltarOMicrofone()
    {
        var escuta = _escuta;
        var envio = _envioDeAudio;
        _escuta = null;
        _envioDeAudio = null;

        if (escuta is not null)
        {
            // The close is started without waiting, so this method returns at once.
            _ = escuta.DesligarAsync();
        }
        envio?.Dispose();

        _faseDaEscuta = PrileZo.Escuta.FaseDaEscuta.Parada;
        _pausaDaEscutaDoDono = false;
        _recadoDaEscuta = "";
        // EscutaLigada no config fica: na próxima abertura liga sozinho.
    }

    // Se estamos escutando e a live acabou, fecha o microfone.
    private async Task FecharEscutaSeSaiuDoArAsync()
    {
        if (_escuta is null)
        {
            return;
        }

        bool? aoVivo;
        try
        {
            aoVivo = await ChecarSeEstouAoVivoAsync();
        }
        catch (SessaoVencidaException)
        {
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
            return;
        }

        // _escuta is checked again because the session may have been closed while the query was
        // pending.
        if (aoVivo == false && _escuta is not null)
        {
            await DesligarEscutaAsync();
            // Set after DesligarEscutaAsync, whose own redraw runs before it, so the redraw that
            // follows shows the off-air band.
            _escutaParouPorNaoEstarAoVivo = true;
            Log("Escuta: seu canal saiu do ar, microfone fechado.");
            AplicarEstadoDaEscuta();
        }
    }

    #endregion
}
