/*
 * Drives the window's suggestion panel: it loads a state snapshot from the server, shows pending
 * drafts in a checkable list, and lets the user request a batch or approve or discard the checked
 * drafts. Window fields carry the shared state: _heimdallEstado holds the last snapshot,
 * _heimdallOcupada and _lotePendente block overlapping generate and approve/discard work, and
 * _heimdallCarregando mutes checkbox handlers while the list is rebuilt. Approve and discard end
 * with a forced LoadHeimdallAsync, which reapplies the snapshot, repaints through
 * AtualizarPainelDoHeimdall and may fire one automatic request per session. The file also drives
 * the composer's character counter, the height of the list area and re-binding of an armed delete
 * after rows reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrileZo.Models;

namespace PrileZo;

public partial class MainWindow
{
    /// <summary>
    /// Returns early without app access, when not forced and no refresh is flagged, or while a
    /// generate is running. On failure only the offline flag changes, so the panel repaints from
    /// the previous snapshot and the refresh flag stays set for the next unforced call to retry.
    /// </summary>
    private async Task LoadHeimdallAsync(bool forcar = false)
    {
        if (_currentUser?.HasAppAccess != true)
            return;
        if (!forcar && !_heimdallPrecisaAtualizar)
            return;
        if (_heimdallOcupada)
            return;

        try
        {
            var estado = await _server.HeimdallEstadoAsync();
            _heimdallEstado = estado;
            _heimdallForaDoAr = false;
            // Cleared only after a successful fetch, so an exception above leaves the refresh
            // pending.
            _heimdallPrecisaAtualizar = false;
            AplicarHeimdall(estado);

            if (estado.Validas >= RequiredAutomationMessageCount)
                LimparParada(CausaDaParada.Acervo);
            if (_currentUser?.CanUseAutomation == true)
                LimparParada(CausaDaParada.Acesso);

            // Runs last so the automatic request decides from the snapshot stored just above.
            await PedirSozinhoSePrecisarAsync();
        }
        catch (Exception ex)
        {
            _heimdallForaDoAr = true;
            AtualizarEstadoDoAcervo();
            AtualizarPainelDoHeimdall();
            Log($"Heimdall: {ex.Message}");
        }
    }

    /// <summary>
    /// Fires at most once per session, and only when nothing is pending, the valid count is below
    /// RequiredAutomationMessageCount, QuantasPedir has room and PodePedirSugestoes allows it.
    /// </summary>
    private async Task PedirSozinhoSePrecisarAsync()
    {
        if (_pediSozinhoNestaSessao || _heimdallOcupada)
            return;
        if (_currentUser?.HasAppAccess != true)
            return;
        var estado = _heimdallEstado;
        if (estado == null || estado.Pendentes.Count > 0)
            return;
        if (estado.Validas >= RequiredAutomationMessageCount)
            return;
        if (QuantasPedir() <= 0 || !PodePedirSugestoes(out _))
            return;

        // Set before awaiting so a reentrant call skips, and it stays set even if the request then
        // fails.
        _pediSozinhoNestaSessao = true;
        Log("Heimdall: pedindo o primeiro lote de frases sem esperar clique.");
        await GerarSugestoesAsync();
    }

    /// <summary>
    /// Picks singular or plural text from MensagensValidas: with a required count of 10 and 7
    /// valid, faltam is 3 and the plural missing-count text shows; at 10 or more the ready-count
    /// text shows instead.
    /// </summary>
    private void AtualizarEstadoDoAcervo()
    {
        AtualizarResumoDoAcervo();

        if (RegraDoAcervoText == null)
            return;
        if (_currentUser?.HasAppAccess != true)
        {
            RegraDoAcervoText.Text = "";
            return;
        }

        // With neither a snapshot nor a local collection there is nothing to count, so only the
        // offline notice, or an empty line, is shown.
        if (_heimdallEstado == null && _meuAcervo == null)
        {
            RegraDoAcervoText.Text = _heimdallForaDoAr ? "Heimdall fora do ar agora." : "";
            return;
        }

        var validas = MensagensValidas();
        var faltam = RequiredAutomationMessageCount - validas;
        RegraDoAcervoText.Text = faltam <= 0
            ? (validas == 1
                ? "Seu acervo: 1 frase pronta."
                : $"Seu acervo: {validas} frases prontas.")
            : faltam == 1
                ? "Falta 1 frase para o acervo fechar."
                : $"Faltam {faltam} frases para o acervo fechar.";
    }

    /// <summary>
    /// Holds _heimdallCarregando for the whole apply so checkbox events raised by the rebuild don't
    /// trigger extra repaints.
    /// </summary>
    private void AplicarHeimdall(HeimdallEstado estado)
    {
        _heimdallCarregando = true;
        try
        {
            MostrarSugestoesNaLista(estado.Pendentes);
            // The note is dropped according to its origin: a note from a request clears once
            // drafts exist or the collection is full, while a note from an approve or discard
            // clears once no drafts remain pending.
            if (_origemDoRecado == OrigemDoRecado.Pedido
                ? estado.Pendentes.Count > 0 || estado.Validas >= RequiredAutomationMessageCount
                : estado.Pendentes.Count == 0)
                _recadoDoHeimdall = null;
            MyMessageCountText.Text = $"{estado.Validas}/{RequiredAutomationMessageCount}";
            AtualizarEstadoDoAcervo();
            AtualizarPainelDoHeimdall();
        }
        finally
        {
            _heimdallCarregando = false;
        }
    }

    /// <summary>
    /// Saves and restores the previous loading flag instead of clearing it, because AplicarHeimdall
    /// calls this while already holding the flag.
    /// </summary>
    private void MostrarSugestoesNaLista(List<HeimdallRascunho> pendentes)
    {
        var anterior = _heimdallCarregando;
        _heimdallCarregando = true;
        try
        {
            // Read from the old list before ItemsSource is replaced; every new draft comes back
            // checked unless its Id was unchecked and approvable before.
            var desmarcadas = SugestoesDesmarcadas();
            foreach (var item in pendentes)
                item.Marcado = !desmarcadas.Contains(item.Id);

            // Nulling first forces a full rebind even when the same list instance is assigned
            // again.
            HeimdallRascunhosList.ItemsSource = null;
            HeimdallRascunhosList.ItemsSource = pendentes;
        }
        finally
        {
            _heimdallCarregando = anterior;
        }
    }

    /// <summary>
    /// Only approvable items are recorded, so an unchecked item that can't be approved reappears
    /// checked after a rebuild; an empty or missing list yields an empty set.
    /// </summary>
    private HashSet<long> SugestoesDesmarcadas()
    {
        var ids = new HashSet<long>();
        if (HeimdallRascunhosList?.ItemsSource is IEnumerable<HeimdallRascunho> itens)
        {
            foreach (var item in itens)
                if (!item.Marcado && item.PodeAprovar)
                    ids.Add(item.Id);
        }
        return ids;
    }

    /// <summary>
    /// Counts from the snapshot rather than the displayed list, and gives 0 without a snapshot.
    /// </summary>
    private int PendentesAprovaveis() =>
        _heimdallEstado?.Pendentes?.Count(r => r.PodeAprovar) ?? 0;

    private int SugestoesAprovaveisNaLista() =>
        HeimdallRascunhosList?.ItemsSource is IEnumerable<HeimdallRascunho> itens
            ? itens.Count(r => r.PodeAprovar) : 0;

    private List<HeimdallRascunho> SugestoesMarcadas() =>
        HeimdallRascunhosList?.ItemsSource is IEnumerable<HeimdallRascunho> itens
            ? itens.Where(r => r.Marcado).ToList()
            : new List<HeimdallRascunho>();

    /// <summary>
    /// Approval acts only on checked items that PodeAprovar; discard in HeimdallRecusar_Click acts
    /// on every checked item.
    /// </summary>
    private List<HeimdallRascunho> SugestoesParaAprovar() =>
        SugestoesMarcadas().Where(r => r.PodeAprovar).ToList();

    /// <summary>
    /// Checkbox changes during a rebuild are ignored; the rebuild repaints afterwards.
    /// </summary>
    private void Marcada_Mudou(object sender, RoutedEventArgs e)
    {
        if (!_heimdallCarregando)
            AtualizarPainelDoHeimdall();
    }

    /// <summary>
    /// The header takes the first matching case in order: no access, generating, drafts pending,
    /// offline, full while still short, short, complete.
    /// </summary>
    private void AtualizarPainelDoHeimdall()
    {
        if (HeimdallCabecalhoText == null || SugestoesExpander == null)
            return;

        var estado = _heimdallEstado;
        var pedidas = estado?.Pendentes?.Count ?? 0;
        var marcadas = SugestoesMarcadas().Count;
        var aprovaveis = SugestoesParaAprovar().Count;
        var validas = estado?.Validas ?? 0;
        var exigidas = RequiredAutomationMessageCount;
        var faltam = Math.Max(0, exigidas - validas);
        // Counts as live only when the snapshot says the service is on and the last load did not
        // fail.
        var vivo = estado?.ServicoLigado == true && !_heimdallForaDoAr;
        // Zero or negative free slots means no new draft can be stored.
        var vitrineCheia = estado != null && estado.Vagas <= 0;
        var temAcesso = _currentUser?.HasAppAccess == true;
        var maximo = estado?.MaximoSalvas ?? 0;

        if (!temAcesso)
            HeimdallCabecalhoText.Text = "SUGESTÕES DO HEIMDALL";
        else if (_heimdallOcupada)
            HeimdallCabecalhoText.Text = _quantasPedidas == 1
                ? "O Heimdall está escrevendo 1 frase para você ler"
                : $"O Heimdall está escrevendo {_quantasPedidas} frases para você ler";
        else if (pedidas > 0)
            HeimdallCabecalhoText.Text = pedidas == 1
                ? "1 sugestão para você ler"
                : $"{pedidas} sugestões para você ler";
        else if (!vivo)
            HeimdallCabecalhoText.Text = "Heimdall fora do ar agora. Suas frases continuam saindo.";
        else if (vitrineCheia && faltam > 0)
            HeimdallCabecalhoText.Text = maximo > 0
                ? $"Acervo cheio ({maximo}/{maximo}). Apaga uma para entrar outra."
                : "Acervo cheio. Apaga uma para entrar outra.";
        else if (faltam > 0)
            HeimdallCabecalhoText.Text = "Pede ao Heimdall: ele escreve, você aprova.";
        else
            HeimdallCabecalhoText.Text = $"Acervo completo {validas}/{exigidas} · nada para decidir";

        HeimdallCabecalhoText.Foreground = (Brush)FindResource(
            temAcesso && (pedidas > 0 || faltam > 0) ? "Ambar" : "Ink4");

        var podePedir = PodePedirSugestoes(out var porqueNao);
        var textoDoRecado = _recadoDoHeimdall ?? "";
        // An explicit note always wins; otherwise a note is derived only when the user has access,
        // a snapshot exists and no generate is running.
        if (textoDoRecado.Length == 0 && temAcesso && estado != null && !_heimdallOcupada)
        {
            // If drafts are pending but none in the list can be approved, the user is told to
            // discard them to free the next batch.
            if (pedidas > 0 && SugestoesAprovaveisNaLista() == 0)
                textoDoRecado = pedidas == 1
                    ? "Essa não passou. Descarta pra liberar o próximo lote."
                    : "Nenhuma delas passou. Descarta pra liberar o próximo lote.";
            else if (pedidas > 0)
                textoDoRecado = "Lê antes de aprovar: o que sair leva o seu nome.";
            else if (!podePedir && faltam > 0)
                textoDoRecado = porqueNao;
        }

        HeimdallSubText.Text = textoDoRecado;
        HeimdallSubText.Visibility = textoDoRecado.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The list, both action buttons and the reason box show only while drafts are pending.
        var temPedidas = pedidas > 0;
        var faixaVisivel = temPedidas ? Visibility.Visible : Visibility.Collapsed;
        HeimdallRascunhosList.Visibility = faixaVisivel;
        HeimdallAprovarButton.Visibility = faixaVisivel;
        HeimdallRecusarButton.Visibility = faixaVisivel;
        HeimdallMotivoBox.Visibility = faixaVisivel;

        // Approve shows the approvable count and needs at least one; discard shows the checked
        // count and needs at least one; both lock during a generate or a running batch.
        var botoesTravados = _heimdallOcupada || _lotePendente;
        HeimdallAprovarButton.Content = aprovaveis == 0 ? "APROVAR MARCADAS" : $"APROVAR MARCADAS ({aprovaveis})";
        HeimdallAprovarButton.IsEnabled = !botoesTravados && aprovaveis > 0;
        HeimdallRecusarButton.Content = marcadas <= 1 ? "DESCARTAR" : $"DESCARTAR ({marcadas})";
        HeimdallRecusarButton.IsEnabled = !botoesTravados && marcadas > 0;

        var quantasPedir = QuantasPedir();
        // The request button shows only with access, nothing pending and some still missing; it is
        // enabled only when QuantasPedir is positive and PodePedirSugestoes allows it.
        HeimdallPedirButton.Visibility = temAcesso && !temPedidas && faltam > 0 ? Visibility.Visible : Visibility.Collapsed;
        HeimdallPedirButton.IsEnabled = !_heimdallOcupada && quantasPedir > 0 && podePedir;
        HeimdallPedirButton.Content = _heimdallOcupada
            ? "ESCREVENDO..."
            : quantasPedir > 1 ? $"PEDIR {quantasPedir} SUGESTÕES" : "PEDIR SUGESTÕES";

        // A pending open request from ConsumirAberturaDoAcervo overrides and resets a user
        // collapse; otherwise a user collapse always keeps the panel shut.
        var abrir = temAcesso && (temPedidas || faltam > 0 || _heimdallOcupada || _recadoDoHeimdall != null);
        if (ConsumirAberturaDoAcervo())
        {
            _faixaRecolhidaPelaPessoa = false;
            abrir = true;
        }
        if (_faixaRecolhidaPelaPessoa)
            abrir = false;

        if (abrir != SugestoesExpander.IsExpanded)
        {
            // Guards the programmatic change so FaixaDoHeimdall_Mudou doesn't record it as the
            // user collapsing the panel.
            _mexendoNaFaixa = true;
            try { SugestoesExpander.IsExpanded = abrir; }
            finally { _mexendoNaFaixa = false; }
        }

        AjustarAlturaDoAcervo();
    }

    /// <summary>
    /// Asks for the smaller of missing and free slots, never below 0: Exigidas 10, Validas 7, Vagas
    /// 2 gives Min(3, 2) = 2; it gives 0 with no snapshot or while offline.
    /// </summary>
    private int QuantasPedir()
    {
        var estado = _heimdallEstado;
        if (estado == null || _heimdallForaDoAr)
            return 0;
        var faltam = Math.Max(0, estado.Exigidas - estado.Validas);
        return Math.Max(0, Math.Min(faltam, Math.Max(0, estado.Vagas)));
    }

    /// <summary>
    /// An explicit click clears a user collapse so the panel can open to show progress.
    /// </summary>
    private async void HeimdallGerar_Click(object sender, RoutedEventArgs e)
    {
        _faixaRecolhidaPelaPessoa = false;
        await GerarSugestoesAsync();
    }

    /// <summary>
    /// Busy flag and requested count are set before the first repaint so the header shows the
    /// writing state; on success only the pending list in the snapshot is replaced, and Validas
    /// stays stale until the next reload.
    /// </summary>
    private async Task GerarSugestoesAsync()
    {
        if (_heimdallOcupada || _currentUser?.HasAppAccess != true)
            return;

        var quantas = QuantasPedir();
        if (quantas <= 0)
        {
            AtualizarPainelDoHeimdall();
            return;
        }

        _heimdallOcupada = true;
        _quantasPedidas = quantas;
        _recadoDoHeimdall = null;
        _origemDoRecado = OrigemDoRecado.Pedido;
        AtualizarPainelDoHeimdall();
        AplicarEstado();

        try
        {
            var lote = await PedirLoteAsync(quantas);

            if (_heimdallEstado == null)
                _heimdallEstado = new HeimdallEstado();
            _heimdallEstado.Pendentes = lote.Pendentes;
            MostrarSugestoesNaLista(lote.Pendentes);
            MostrarRecadoDaHeimdall(lote.Descartadas);

            if (lote.Descartadas.Count > 0)
            {
                Log($"Heimdall descartou {lote.Descartadas.Count} de {quantas}:");
                foreach (var d in lote.Descartadas.Take(5))
                    Log("   • " + d.Motivo);
            }

            // An empty batch overrides any note with a retry hint, while the rejection card set
            // just above still lists the reasons.
            if (lote.Guardados == 0)
                _recadoDoHeimdall = "Nada passou desta vez. Pede de novo daqui a pouco.";

            _heimdallPrecisaAtualizar = true;
        }
        catch (Exception ex)
        {
            // The busy flag is cleared before the forced reload because LoadHeimdallAsync returns
            // early while it is set; the finally block then repaints once more.
            _recadoDoHeimdall = ex.Message;
            Log($"Heimdall: {ex.Message}");
            _heimdallPrecisaAtualizar = true;
            _heimdallOcupada = false;
            await LoadHeimdallAsync(forcar: true);
            return;
        }
        finally
        {
            _heimdallOcupada = false;
            AtualizarPainelDoHeimdall();
            RefreshAutomationToggleButtons();
        }
    }

    /// <summary>
    /// Retries exactly once when the error mentions a style and a default style exists; otherwise
    /// the original exception propagates, and so does any exception from the retry.
    /// </summary>
    private async Task<HeimdallLote> PedirLoteAsync(int quantas)
    {
        try
        {
            return await _server.HeimdallGerarAsync("", quantas);
        }
        catch (Exception ex) when (FaltaEstilo(ex.Message) && EstiloPadrao() is { } estilo)
        {
            await _server.HeimdallEscolherEstiloAsync(estilo.Id);
            Log($"Heimdall: sem estilo escolhido; adotei \"{estilo.Nome}\" e pedi de novo.");
            return await _server.HeimdallGerarAsync("", quantas);
        }
    }

    /// <summary>
    /// Matches a substring of the server's error text, case-insensitively.
    /// </summary>
    private static bool FaltaEstilo(string mensagem) =>
        mensagem.Contains("estilo", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// No default is offered when a persona is already set; otherwise it is the first listed style,
    /// or null.
    /// </summary>
    private HeimdallEstilo? EstiloPadrao()
    {
        if (_heimdallEstado?.Persona != null)
            return null;
        return _heimdallEstado?.Estilos?.FirstOrDefault();
    }

    /// <summary>
    /// Null or empty input hides the card. Reasons are grouped and the three most frequent kept,
    /// ties in first-seen order: five rejections of A, A, B, A, C give "3× A; B; C" after the total
    /// of 5.
    /// </summary>
    private void MostrarRecadoDaHeimdall(List<HeimdallDescartada>? descartadas)
    {
        if (HeimdallRecadoCard == null || HeimdallRecadoText == null)
            return;

        if (descartadas == null || descartadas.Count == 0)
        {
            HeimdallRecadoCard.Visibility = Visibility.Collapsed;
            return;
        }

        var contado = descartadas
            .GroupBy(d => d.Motivo)
            .OrderByDescending(g => g.Count())
            .Take(3)
            .Select(g => g.Count() > 1 ? $"{g.Count()}× {g.Key}" : g.Key);

        HeimdallRecadoText.Text = $"Barrei {descartadas.Count}: " + string.Join("; ", contado) + ".";
        HeimdallRecadoCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Approves one draft at a time and stops at the first failure, and the note then reports how
    /// many went through out of how many were checked.
    /// </summary>
    private async void HeimdallAprovar_Click(object sender, RoutedEventArgs e)
    {
        var marcadas = SugestoesParaAprovar();
        if (marcadas.Count == 0 || _lotePendente || _heimdallOcupada)
            return;

        _lotePendente = true;
        _recadoDoHeimdall = null;
        _origemDoRecado = OrigemDoRecado.Decisao;
        AtualizarPainelDoHeimdall();
        var aprovadas = 0;
        MessageRecord? ultimo = null;
        try
        {
            foreach (var item in marcadas)
            {
                var resposta = await _server.HeimdallAprovarAsync(item.Id, item.Texto);
                aprovadas++;
                // Keeps the last collection returned so the local list can be updated without a
                // separate fetch.
                if (resposta.Mensagens != null)
                    ultimo = resposta.Mensagens;
            }
            MostrarRecadoDaHeimdall(null);
            Log(aprovadas == 1
                ? "Heimdall: 1 frase aprovada e salva no seu acervo."
                : $"Heimdall: {aprovadas} frases aprovadas e salvas no seu acervo.");
        }
        catch (Exception ex)
        {
            _recadoDoHeimdall = aprovadas == 0
                ? ex.Message
                : $"Aprovei {aprovadas} de {marcadas.Count} e parei: {ex.Message}";
            Log($"Heimdall (aprovar): {ex.Message}");
        }
        finally
        {
            _lotePendente = false;
            // Applies the returned collection when there is one, refetches messages only if
            // something was approved without one, then always forces a snapshot reload.
            if (ultimo != null)
                AplicarAcervo(ultimo);
            else if (aprovadas > 0)
                await LoadMessagesAsync();
            _heimdallPrecisaAtualizar = true;
            await LoadHeimdallAsync(forcar: true);
        }
    }

    /// <summary>
    /// The reason is read once, before the loop, so every checked draft in the batch is discarded
    /// with the same reason.
    /// </summary>
    private async void HeimdallRecusar_Click(object sender, RoutedEventArgs e)
    {
        var marcadas = SugestoesMarcadas();
        if (marcadas.Count == 0 || _lotePendente || _heimdallOcupada)
            return;

        var motivo = MotivoEscolhido();

        _lotePendente = true;
        _recadoDoHeimdall = null;
        _origemDoRecado = OrigemDoRecado.Decisao;
        AtualizarPainelDoHeimdall();
        var descartadas = 0;
        try
        {
            foreach (var item in marcadas)
            {
                await _server.HeimdallRecusarAsync(item.Id, motivo);
                descartadas++;
            }
            MostrarRecadoDaHeimdall(null);
            Log(descartadas == 1
                ? $"Heimdall: 1 sugestão descartada ({motivo})."
                : $"Heimdall: {descartadas} sugestões descartadas ({motivo}).");
        }
        catch (Exception ex)
        {
            _recadoDoHeimdall = descartadas == 0
                ? ex.Message
                : $"Descartei {descartadas} de {marcadas.Count} e parei: {ex.Message}";
            Log($"Heimdall (descartar): {ex.Message}");
        }
        finally
        {
            // Cleared before the forced reload so the repaint it triggers re-enables the buttons.
            _lotePendente = false;
            _heimdallPrecisaAtualizar = true;
            await LoadHeimdallAsync(forcar: true);
        }
    }

    /// <summary>
    /// Falls back to "outro" when no ComboBoxItem is selected.
    /// </summary>
    private string MotivoEscolhido() =>
        (HeimdallMotivoBox?.SelectedItem as ComboBoxItem)?.Content?.ToString()
        ?? "outro";

    private void MyMessageBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateMessageComposerState();
    }

    /// <summary>
    /// Counts the trimmed text, so leading and trailing spaces don't count: with a minimum of 20,
    /// 12 characters show 12 of 20 and 8 missing in amber. Until the client policy has loaded the
    /// add button stays disabled.
    /// </summary>
    private void UpdateMessageComposerState()
    {
        if (MessageCharacterCountText == null || AddMessageButton == null ||
            MyMessageBox == null || MyMessagesList == null)
            return;

        var hasAccess = _currentUser?.HasAppAccess == true;
        var count = (MyMessageBox.Text ?? string.Empty).Trim().Length;
        var drafted = count >= MinMessageLength && count <= MaxMessageLength;

        MessageCharacterCountText.Visibility = Visibility.Visible;
        if (!_clientPolicy.Carregada)
        {
            MessageCharacterCountText.Text = "Carregando as regras...";
            MessageCharacterCountText.Foreground = Pincel("Ink2");
            AddMessageButton.IsEnabled = false;
            return;
        }

        if (count == 0)
        {
            MessageCharacterCountText.Text = $"Escreva entre {MinMessageLength} e {MaxMessageLength} caracteres";
            MessageCharacterCountText.Foreground = Pincel("Ink2");
        }
        else if (count < MinMessageLength)
        {
            var missing = MinMessageLength - count;
            MessageCharacterCountText.Text = $"{count} de {MinMessageLength} · faltam {missing}";
            MessageCharacterCountText.Foreground = Pincel("Ambar");
        }
        else if (count > MaxMessageLength)
        {
            MessageCharacterCountText.Text = $"{count}/{MaxMessageLength} · {count - MaxMessageLength} a mais";
            MessageCharacterCountText.Foreground = Pincel("Ambar");
        }
        else
        {
            MessageCharacterCountText.Text = $"{count}/{MaxMessageLength} · pode salvar";
            MessageCharacterCountText.Foreground = Pincel("Aurora");
        }

        // Saving needs access, a length within limits and the collection not busy.
        AddMessageButton.IsEnabled = hasAccess && drafted && !_acervoOcupado;
    }

    /// <summary>
    /// Calls Avisar with AcervoLiberado's name only on a real change, since that derived property
    /// has no setter to raise it.
    /// </summary>
    private bool AcervoOcupado
    {
        get => _acervoOcupado;
        set
        {
            if (_acervoOcupado == value)
                return;
            _acervoOcupado = value;
            Avisar(nameof(AcervoLiberado));
        }
    }

    public bool AcervoLiberado => !_acervoOcupado;

    /// <summary>
    /// Blank text hides the card; either way the list height is recalculated because a visible card
    /// is subtracted from it.
    /// </summary>
    private void MostrarAvisoDoAcervo(string? texto, bool erro = false)
    {
        if (AcervoAvisoCard == null || AcervoAvisoText == null)
            return;
        if (string.IsNullOrWhiteSpace(texto))
        {
            AcervoAvisoCard.Visibility = Visibility.Collapsed;
            AjustarAlturaDoAcervo();
            return;
        }

        AcervoAvisoCard.Style = (Style)FindResource(erro ? "AvisoErro" : "Aviso");
        AcervoAvisoText.Foreground = (Brush)FindResource(erro ? "SangueHi" : "Ambar");
        AcervoAvisoText.Text = texto;
        AcervoAvisoCard.Visibility = Visibility.Visible;
        AjustarAlturaDoAcervo();
        TrazerParaVista(AcervoAvisoCard);
    }

    private void AcervoScroll_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        AjustarAlturaDoAcervo();
    }

    /// <summary>
    /// Scrolls into view only on expand, not on collapse.
    /// </summary>
    private void EscreverExpander_MudouAltura(object sender, RoutedEventArgs e)
    {
        AjustarAlturaDoAcervo();
        if (e.RoutedEvent == Expander.ExpandedEvent && EscreverExpander != null)
            TrazerParaVista(EscreverExpander);
    }

    /// <summary>
    /// Only user changes are recorded; a user collapse also consumes any pending open request so
    /// the next repaint doesn't reopen the panel.
    /// </summary>
    private void FaixaDoHeimdall_Mudou(object sender, RoutedEventArgs e)
    {
        if (!_mexendoNaFaixa && SugestoesExpander != null)
        {
            _faixaRecolhidaPelaPessoa = !SugestoesExpander.IsExpanded;
            if (_faixaRecolhidaPelaPessoa)
                ConsumirAberturaDoAcervo();
        }
        AjustarAlturaDoAcervo();
    }

    private void AjustarAlturaDoAcervo()
    {
        if (AcervoScroll == null || AcervoListas == null || AcervoCabecalho == null || AcervoTopo == null)
            return;
        // Deferred to Render priority so the ActualHeight values read reflect the latest layout; a
        // zero viewport means nothing has been laid out yet.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var janela = AcervoScroll.ViewportHeight;
            if (janela <= 0)
                return;

            // Viewport 600 with header 40, top 80 and writer 120 leaves 600 - (40 + 10 + 80 + 12 +
            // 120) = 338, floored and never below PisoDasListas.
            var outros = AcervoCabecalho.ActualHeight + 10
                         + AcervoTopo.ActualHeight + 12
                         + EscreverExpander.ActualHeight;
            if (AcervoAvisoCard.Visibility == Visibility.Visible)
                outros += AcervoAvisoCard.ActualHeight + 8;

            AcervoListas.Height = Math.Max(PisoDasListas, Math.Floor(janela - outros));
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Deferred to Render priority so the element has been laid out before scrolling to it.
    /// </summary>
    private void TrazerParaVista(FrameworkElement peca)
    {
        Dispatcher.BeginInvoke(new Action(() => peca.BringIntoView()),
            System.Windows.Threading.DispatcherPriority.Render);
    }

    // Confere a posição da frase no acervo DEPOIS da resposta do pedido, não antes.
    private async Task<int> ConferirIndiceAsync(DetalheMensagem linha)
    {
        var atualizado = await _server.MyMessageAsync();
        var linhas = AplicarAcervo(atualizado);

        // Fast path: the old position still holds the same text, so that row's Index is returned.
        if (linha.Index >= 0 && linha.Index < linhas.Count && linhas[linha.Index].Texto == linha.Texto)
            return linhas[linha.Index].Index;

        // A frase andou (entrou ou saiu outra na frente): procura o texto exato.
        var iguais = linhas.Where(l => l.Texto == linha.Texto).ToList();
        // Returns -1 when the text is gone or appears more than once, since either choice could
        // point at the wrong row.
        return iguais.Count == 1 ? iguais[0].Index : -1;
    }

    /// <summary>
    /// Rows match only when both exist and index and text are equal.
    /// </summary>
    private static bool MesmaLinha(DetalheMensagem? a, DetalheMensagem? b) =>
        a != null && b != null && a.Index == b.Index && a.Texto == b.Texto;

    private void ReconciliarApagarArmado(List<DetalheMensagem> linhas)
    {
        if (_apagarArmado == null)
            return;

        // Texto igual não basta: com frase repetida no acervo, apagaria uma que não foi a armada.
        // Se a posição não bateu, busca a linha exata; se não está lá (apagou, trocou, ou ficou
        // ambíguo por duplicata), o arme morre e ninguém apaga seguindo a foto velha.
        var linha = linhas.FirstOrDefault(l => MesmaLinha(l, _apagarArmado));
        if (linha == null)
        {
            var iguais = linhas.Where(l => l.Texto == _apagarArmado.Texto).ToList();
            linha = iguais.Count == 1 ? iguais[0] : null;
        }

        if (linha == null)
        {
            // Disarms and clears any warning so no delete can run against the stale row.
            DesarmarConfirmacaoDeApagar();
            MostrarAvisoDoAcervo("");
            return;
        }

        // Moves the flag onto the row instance from the new list so the refreshed display shows it
        // and _apagarArmado points into current rows.
        _apagarArmado.ApagarArmado = false;
        linha.ApagarArmado = true;
        _apagarArmado = linha;
    }
}
