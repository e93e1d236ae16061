/*
 * Keeps the main window's link to the central service, its saved login and its self-update working
 * across network drops, restarts and closing. Network events and server tests set the
 * internet-availability flag, and those same events retry a session restore that was still waiting
 * for the central. A restored token is checked with the central, then the account type is read and
 * the post-login steps run. The update check downloads into a side file, validates it, and hands
 * it to a .cmd script that swaps the executable once this process exits. Closing follows the saved
 * X choice, or asks on screen, before it releases the microphone and applies a ready update.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using PrileZo.Data;
using PrileZo.Models;
using PrileZo.Services;

namespace PrileZo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        // The availability event can arrive off the UI thread, so all state and UI changes are
        // queued on the window's Dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            SetInternetAvailability(e.IsAvailable, "Sem conexão com a internet. Verifique o cabo ou Wi-Fi.");
            // When the network comes back, the server is tested again, and a restore still waiting
            // for the central is retried without rewriting the saved session to disk.
            if (e.IsAvailable)
            {
                TestGlobalServerAsync();
                if (_sessaoAguardandoCentral)
                    RestaurarSessaoAsync(_server.SessionToken, _sessaoSalvaEm, regravar: false);
            }
            else if (_sessaoAguardandoCentral)
            {
                // While offline with a restore pending, this only refreshes the waiting state on
                // screen.
                MostrarSessaoAguardandoCentral();
            }
        });
    }

    // Rede parada como sinal de TELA: só avisa no log quando o estado muda
    // para indisponível.
    private void SetInternetAvailability(bool available, string detail = "")
    {
        // The state changes when the old "unreachable" flag equals the new availability. Example:
        // the flag is false and available is false, so mudou is true and the line is logged; a
        // second false call finds the flag already true and logs nothing.
        var mudou = _centralInacessivel == available;
        _centralInacessivel = !available;
        if (mudou && !available && !string.IsNullOrWhiteSpace(detail))
            Log("Rede: " + detail);
        // Skips the UI refresh while FaixaNome has not been created yet.
        if (FaixaNome is not null)
            AplicarEstado();
    }

    /// <summary>
    /// Looks only at the exception itself and its direct InnerException, not the whole chain.
    /// </summary>
    private static bool IsConnectivityFailure(Exception ex) =>
        ex is HttpRequestException || ex is TimeoutException || ex.InnerException is HttpRequestException or TimeoutException;

    /// <summary>
    /// Builds the user-facing sentence for a failure. When the button text is given, the port
    /// message names it so the user knows what to click again.
    /// </summary>
    private static string FraseDoErro(Exception ex, string? botaoNaTela = null)
    {
        // Porta 5050 ocupada: mensagem operacional exata.
        for (var e = ex; e is not null; e = e.InnerException)
        {
            // The whole InnerException chain is searched first, so a busy-port socket error wins
            // over any outer exception type.
            if (e is SocketException se && PortaOcupada(se))
            {
                var acao = string.IsNullOrWhiteSpace(botaoNaTela)
                    ? "Fecha ele e tenta de novo."
                    : $"Fecha ele e clica de novo em {botaoNaTela.Trim()}.";
                return $"Outro programa está usando a porta 5050. {acao} " +
                       "Se o Asgard Chat já estiver aberto em outra janela, é ela.";
            }
        }

        // Only the outermost exception type is matched here, in order; anything not listed gets
        // the generic retry sentence.
        return ex switch
        {
            SessaoVencidaException => "Sua sessão venceu. Entra de novo.",
            CentralDemorouException => "A central demorou demais pra responder. Tenta de novo em instantes.",
            SemRedeException => "Não consegui falar com a central. Confere a internet e tenta de novo.",
            ErroDoServidorException => FraseDaCentral(ex),
            TimeoutException => "A central demorou demais pra responder. Tenta de novo em instantes.",
            HttpRequestException => "Não consegui falar com a central. Confere a internet e tenta de novo.",
            _ => "Não consegui completar agora. Tenta de novo em instantes."
        };
    }

    /// <summary>
    /// AccessDenied is treated the same as AddressAlreadyInUse, so both produce the "port in use"
    /// message.
    /// </summary>
    private static bool PortaOcupada(SocketException se) =>
        se.SocketErrorCode
            is SocketError.AccessDenied
            or SocketError.AddressAlreadyInUse;  // 10048, outro programa na porta

    /// <summary>O texto do botão visível numa das telas de entrada, ou null.</summary>
    private string? BotaoDaKickNaTela()
    {
        // The login button is checked before the automation button, so it wins when both are
        // visible. Content counts only when it is a non-blank string. The text is returned
        // untrimmed; FraseDoErro trims it.
        if (LoginButton?.Visibility == Visibility.Visible && LoginButton.Content is string textoDoLogin && textoDoLogin.Trim().Length > 0)
            return textoDoLogin;
        if (StartAutomationButton?.Visibility == Visibility.Visible && StartAutomationButton.Content is string textoDaAutomacao && textoDaAutomacao.Trim().Length > 0)
            return textoDaAutomacao;
        return null;
    }

    /// <summary>
    /// Fala da central traduzida pela VozDaCasa, pelo texto e pelo código do erro.
    /// </summary>
    private static string FraseDaCentral(Exception ex) =>
        VozDaCasa.FrasePorTexto(
            ex.Message,
            (ex as ErroDoServidorException)?.Codigo);

    /// <summary>
    /// Writes the current token to disk so the next start can skip login.
    /// </summary>
    private void GuardarSessao()
    {
        // Without a token nothing is written.
        if (string.IsNullOrWhiteSpace(_server.SessionToken)) return;
        // KickUserId is 0 when no user is loaded yet. SalvoEm keeps the first save time when it is
        // known, so saving again does not move the timestamp forward.
        var guardada = new SessaoGuardada
        {
            Token = _server.SessionToken!,
            KickUserId = _currentUser?.KickUserId ?? 0,
            ServerUrl = _server.BaseUrl,
            SalvoEm = _sessaoSalvaEm ?? DateTimeOffset.UtcNow
        };
        // A failed write is only logged; the session keeps working in memory.
        if (!SessaoStore.Gravar(guardada))
            Log("Não consegui guardar a sessão em disco. Na próxima abertura vai pedir para entrar de novo.");
    }

    private async Task RestaurarSessaoAsync(string? token, DateTimeOffset? salvoEm, bool regravar)
    {
        // _restaurandoSessao blocks overlapping restores, for example one from startup and one
        // from a network event; it is cleared in the finally block.
        if (_restaurandoSessao || string.IsNullOrWhiteSpace(token)) return;

        _restaurandoSessao = true;
        try
        {
            // The token, the timestamp and the "awaiting central" flag are set before any call. A
            // failed refresh then leaves them in place for NetworkAvailabilityChanged to retry.
            _server.SessionToken = token;
            _sessaoSalvaEm = salvoEm ?? DateTimeOffset.UtcNow;
            _sessaoAguardandoCentral = true;
            // Only a fresh login (regravar true) persists again; retries pass false because the
            // saved copy is already on disk.
            if (regravar)
                GuardarSessao();

            _sessionRefreshTimer.Start();
            await RefreshSessionStateAsync(true, false);
            // No user after the refresh means the central did not answer. The waiting flag stays
            // set and the saved session is kept.
            if (_currentUser is null)
            {
                // A central não respondeu ainda: a sessão continua guardada.
                if (!string.IsNullOrWhiteSpace(_server.SessionToken))
                    MostrarSessaoAguardandoCentral();
                return;
            }

            _sessaoAguardandoCentral = false;
            await LerTipoDaSessaoAsync();
            // Checked again because the user can be gone after reading the account state; then the
            // post-login steps are skipped.
            if (_currentUser is null) return;

            await DepoisDoLoginAsync(interativo: false);
            // The wording depends on regravar: a fresh save versus a restore, which shows the
            // local time of the original save.
            Log(regravar
                ? "Sessão guardada em disco. Da próxima vez o app abre logado."
                : $"Sessão restaurada sem login (guardada em {_sessaoSalvaEm?.ToLocalTime():dd/MM/yyyy HH:mm}).");
        }
        catch (Exception ex)
        {
            // Any failure is only logged, so the caller of a restore never sees an exception.
            Log("Restaurar sessão: " + ex.Message);
        }
        finally
        {
            _restaurandoSessao = false;
        }
    }

    /// <summary>
    /// Reads the account type and sender state. If the sender is linked but not authenticated, it
    /// asks the central to reconnect it before the UI refreshes.
    /// </summary>
    private async Task LerTipoDaSessaoAsync()
    {
        try
        {
            var status = await _server.AccountsStatusAsync();
            // A blank account type from the central is treated as "receiver".
            _accountType = string.IsNullOrWhiteSpace(status.AccountType) ? "receiver" : status.AccountType;
            _senderAuthenticated = status.SenderAuthenticated;

            // Conta de envio caiu? Pede à central para religá-la.
            var motivo = status.SenderIssue;
            var codigoDoMotivo = "";
            // A reconnect is attempted only for a sender that is linked but not authenticated.
            if (!_senderAuthenticated && status.SenderLinked)
            {
                var restaurada = await _server.RestaurarEmissoraAsync();
                // On success the returned type and authentication replace the status values. On
                // failure with a reported issue, that issue and its code replace the original
                // reason for the log.
                if (restaurada?.Ok == true)
                {
                    _accountType = restaurada.AccountType;
                    _senderAuthenticated = restaurada.SenderAuthenticated;
                    Log($"Conta de envio religada: @{restaurada.SenderKickName}.");
                }
                else if (!string.IsNullOrWhiteSpace(restaurada?.SenderIssue))
                {
                    motivo = restaurada.SenderIssue;
                    codigoDoMotivo = restaurada.Code;
                }
            }

            // The reason is logged only when the sender is still not authenticated at the end.
            if (!_senderAuthenticated && !string.IsNullOrWhiteSpace(motivo))
                Log($"Conta de envio: {VozDaCasa.FrasePorTexto(motivo, codigoDoMotivo)}");

            UpdateUi();
        }
        catch (SessaoVencidaException)
        {
            // An expired session is ended locally with the same sentence FraseDoErro uses for it.
            EncerrarSessaoLocal("Sua sessão venceu. Entra de novo.");
        }
        catch (LimiteException limite)
        {
            AguardarLimite(limite);
        }
        catch (Exception ex)
        {
            // Other errors are only logged and not rethrown, so RestaurarSessaoAsync goes on to
            // DepoisDoLoginAsync.
            Log($"Estado das contas: {ex.Message}");
        }
    }

    private async Task DepoisDoLoginAsync(bool interativo)
    {
        // An incomplete access request only stops this step when a user is loaded.
        if (_currentUser?.HasCompleteAccessRequest == false)
        {
            // A silent restore never opens the form; it only points to the button.
            if (!interativo)
            {
                Log("Cadastro pendente. O botão COMPLETAR CADASTRO abre o formulário.");
                return;
            }

            // In interactive mode, the remaining steps run only if the form submission returns
            // true.
            if (!await SubmitAccessRequestAsync())
                return;
        }

        // The branches are checked in order: access granted, blocked, overdue, then pending
        // approval.
        if (_currentUser?.HasAppAccess == true)
        {
            Log($"Sessão iniciada para {_currentUser!.Name} ({_currentUser.RoleName}).");

            PedirDiagnostico();
        }
        else if (_currentUser?.Blocked == true)
        {
            // Blocked and overdue accounts both stop the automation before the reason is logged.
            StopAutomationInternal();
            Log("Conta bloqueada pelo ADM. Fala com ele.");
        }
        else if (_currentUser?.SubscriptionOverdue == true)
        {
            StopAutomationInternal();
            var venceu = _currentUser.VenceEmTexto;
            // The due date appears in the message only when VenceEmTexto is not empty.
            Log(venceu.Length > 0 ? $"Assinatura vencida em {venceu}. Seu canal saiu da rede." : "Assinatura vencida. Seu canal saiu da rede.");
        }
        else
        {
            Log("Pedido enviado. Aguardando o ADM liberar.");
        }
    }

    private void MostrarSessaoAguardandoCentral()
    {
        // Clears the first-attempt flag before UpdateUi, so the screen shows the
        // waiting-for-central state.
        _primeiraTentativaDaSessao = false;
        UpdateUi();
    }

    private static string VersaoInstalada()
    {
        // A versão verdadeira, lida do próprio assembly.
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.0.0";
    }

    /// <summary>
    /// CheckForUpdatesAsync catches all of its own exceptions, so nothing escapes this async void
    /// handler.
    /// </summary>
    private async void AtualizacaoTimer_Tick(object? sender, EventArgs e) => await CheckForUpdatesAsync();


    // ---------------------------------------------------------------
    // ATUALIZAÇÃO
    // Baixa sozinho, em segundo plano, e só aplica no fechamento. Assim ela
    // continua trabalhando normalmente.
    // ---------------------------------------------------------------

    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // BaseUrl is refreshed from the config on every check, so a changed server address
            // takes effect here.
            _server.BaseUrl = _config.ServerUrl;
            var update = await _server.GetUpdateInfoAsync();
            if (string.IsNullOrWhiteSpace(update.Version)) return;

            var instalada = VersaoInstalada();
            // Both versions must parse. Example: installed "2.3.1" and server "2.4.0" gives 2.3.1
            // < 2.4.0, so the download goes ahead.
            if (!Version.TryParse(instalada, out var atual) ||
                !Version.TryParse(update.Version, out var nova))
            {
                // Falha silenciosa ainda é bug: avisa no log.
                Log($"Atualização: não entendi as versões (instalada '{instalada}', servidor '{update.Version}').");
                return;
            }

            // An equal or older server version ends the check. The "up to date" line is logged
            // only while no newer version has been announced.
            if (nova <= atual)
            {
                // Só diz que está atualizado enquanto nenhuma versão foi anunciada.
                if (_atualizacaoAnunciada.Length == 0)
                    Log($"Atualização: já está na versão {atual}.");
                return;
            }

            _atualizacao = update;
            // Each new version is logged only once. Changing it also drops any ready file, because
            // that file belonged to the previously announced version.
            if (_atualizacaoAnunciada != update.Version)
            {
                _atualizacaoAnunciada = update.Version;
                // Um arquivo pronto é de uma versão anunciada antes: a nova ainda tem de ser baixada.
                _atualizacaoPronta = null;
                Log($"Atualização disponível: {atual} → {nova}{(update.Required ? " (obrigatória)" : "")}.");
            }

            // Já baixou e validou esta versão? Mostra o aviso e espera fechar.
            if (_atualizacaoPronta is not null && File.Exists(_atualizacaoPronta))
            {
                // A ready file that still exists skips the download and just shows the notice
                // again.
                MostrarAtualizacaoPronta();
                return;
            }

            // Se já está baixando, deixa terminar.
            if (_baixandoAtualizacao) return;

            // Reaching this line means a newer version is announced, none is ready and no download
            // is running.
            await BaixarAtualizacaoAsync(update);
        }
        catch (Exception ex)
        {
            // Falha de update aparece no log.
            Log("Não foi possível verificar atualizações: " + ex.Message);
        }
    }

    /// <summary>
    /// Baixa o executável novo, num arquivo ao lado, com progresso no log. Só
    /// promove a .novo.exe depois de terminar certo — ela nunca fica com um
    /// executável pela metade. E nunca substitui o .exe em si (não dá: ele está
    /// rodando) — isso fica pra AplicarAtualizacaoBaixada, no fecho.
    /// </summary>
    private async Task BaixarAtualizacaoAsync(AppUpdateInfo update)
    {
        // Endereço do executável da versão nova. Vem da central quando ela manda;
        // sem esse campo, usa o /download da central.
        var url = string.IsNullOrWhiteSpace(update.DownloadUrl)
            ? _server.BaseUrl.TrimEnd('/') + "/download"
            : update.DownloadUrl!;

        // _baixandoAtualizacao is set before the try block and cleared in finally, so later timer
        // ticks never start a second download.
        var aplicacao = Environment.ProcessPath;
        _baixandoAtualizacao = true;
        string? novo = null;
        string? parcial = null;
        try
        {
            // Sem o caminho do executável não tem onde gravar nem o que substituir.
            if (string.IsNullOrWhiteSpace(aplicacao))
                throw new InvalidOperationException("caminho do executável indisponível");

            var pasta = Path.GetDirectoryName(aplicacao)!;
            novo = Path.Combine(pasta, "AsgardChat.novo.exe");
            parcial = Path.Combine(pasta, "AsgardChat.baixando.exe");
            // Any leftover partial file from an earlier run is removed before writing.
            TentarApagar(parcial);

            // A .novo.exe already on disk is reused if it passes the same validation; its hash is
            // then computed from the file.
            if (File.Exists(novo) && ValidarAtualizacao(novo, update, esperadoPelaRede: null) is null)
            {
                _atualizacaoPronta = novo;
                Log("Atualização: a versão " + update.Version + " já estava baixada e válida.");
                MostrarAtualizacaoPronta();
                return;
            }

            MostrarAtualizacaoBaixando(update.Version);
            Log("Baixando a versão " + update.Version + " em segundo plano. Nada muda até você pausar ou fechar.");

            // ResponseHeadersRead streams the body instead of buffering the whole executable in
            // memory. The 20-minute timeout covers the full transfer.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            using var resposta = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resposta.EnsureSuccessStatusCode();

            // A missing Content-Length becomes -1, which turns off both percentage logging and the
            // network size check.
            var total = resposta.Content.Headers.ContentLength ?? -1L;
            string sha256Lido;
            using (var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
                       System.Security.Cryptography.HashAlgorithmName.SHA256))
            await using (var origem = await resposta.Content.ReadAsStreamAsync())
            {
                // The destination file is closed when this block ends, before ValidarAtualizacao
                // reads its length.
                await using var destino = File.Create(parcial);
                var lote = new byte[65536];
                long lidos = 0;
                int ultimoAviso = 0;
                int n;
                while ((n = await origem.ReadAsync(lote)) > 0)
                {
                    await destino.WriteAsync(lote.AsMemory(0, n));
                    // The SHA-256 hash is built from the same chunks as they are written, so
                    // validation does not read the file a second time.
                    hash.AppendData(lote, 0, n);
                    lidos += n;
                    if (total > 0)
                    {
                        var pct = (int)(lidos * 100 / total);
                        // Progress is logged about every 20 points. Example: the percentage goes
                        // from 19 to 23, so 23 is logged and the next line waits for 43.
                        if (pct >= ultimoAviso + 20) { ultimoAviso = pct; Log($"Atualização: {pct}%"); }
                    }
                }
                // Lowercase hex, to match the trimmed and lowered hash announced by the central.
                sha256Lido = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }

            // The network length is passed only when it was known (total > 0).
            var erroDeBaixa = ValidarAtualizacao(parcial, update, total > 0 ? total : null, sha256Lido);
            if (erroDeBaixa is not null)
                throw new InvalidOperationException(erroDeBaixa);

            // só agora ela passou a existir pra valer
            File.Move(parcial, novo, overwrite: true);

            // The move with overwrite promotes the file only after validation, so .novo.exe is
            // never half-written.
            _atualizacaoPronta = novo;
            Log("Atualização: 100%. A versão " + update.Version + " está pronta e válida.");
            MostrarAtualizacaoPronta();
        }
        catch (Exception ex)
        {
            // On any failure, both the partial file and .novo.exe are deleted, and the ready path
            // is cleared so nothing stale is applied at close.
            _atualizacaoPronta = null;
            // Não deixa um executável parcial pra depois.
            TentarApagar(parcial);
            TentarApagar(novo);
            Log("Não consegui baixar a atualização: " + ex.Message);
            MostrarAtualizacaoFalhou(update.Version);
        }
        finally
        {
            _baixandoAtualizacao = false;
        }
    }

    /// <summary>
    /// A única definição de "um executável que vale a pena aplicar". Usada no
    /// download e de novo antes de aplicar. <paramref name="esperadoPelaRede"/>
    /// é o tamanho do Content-Length, quando a rede o informou.
    /// </summary>
    private static string? ValidarAtualizacao(
        string novo,
        AppUpdateInfo update,
        long? esperadoPelaRede,
        string? sha256Lido = null)
    {
        // Returns null when the file may be applied, or a Portuguese reason that callers throw or
        // log. The checks run in order and the first failure wins.
        var arquivo = new FileInfo(novo);
        if (!arquivo.Exists)
            return "o arquivo baixado não existe";
        // PisoDoExe is the smallest length accepted as a whole executable.
        if (arquivo.Length < PisoDoExe)
            return $"o arquivo baixado veio incompleto ({arquivo.Length} bytes)";
        if (esperadoPelaRede is long comprimento && arquivo.Length != comprimento)
            return $"o arquivo baixado tem {arquivo.Length} bytes; a central anunciou {comprimento}";
        // The size declared by the central is checked only when it is set and greater than zero.
        if (update.SizeBytes is long esperado && esperado > 0 && arquivo.Length != esperado)
            return $"o arquivo baixado tem {arquivo.Length} bytes; a central esperava {esperado}";
        if (!string.IsNullOrWhiteSpace(update.Sha256))
        {
            var esperadoHash = update.Sha256.Trim().ToLowerInvariant();
            // The hash streamed during download is reused when given; otherwise the file is hashed
            // from disk.
            var recebidoHash = sha256Lido ?? Sha256DoArquivo(novo);
            if (!string.Equals(esperadoHash, recebidoHash, StringComparison.Ordinal))
                return "o sha256 do arquivo não bate com o que a central anunciou";
        }

        var lida = FileVersionInfo.GetVersionInfo(novo).FileVersion ?? "";
        if (!Version.TryParse(lida, out var deste))
            return $"o arquivo baixado não tem versão legível ('{lida}')";
        if (!Version.TryParse(VersaoInstalada(), out var instalada))
            return "não entendi a versão instalada";
        var desteSemRevisao = new Version(deste.Major, deste.Minor, Math.Max(deste.Build, 0));
        if (desteSemRevisao <= instalada)
            return $"o arquivo baixado é a versão {lida}, que não é maior que a instalada {instalada}";

        return null;
    }

    /// <summary>
    /// Lowercase hex, in the same format as the hash computed during download.
    /// </summary>
    private static string Sha256DoArquivo(string caminho)
    {
        using var stream = File.OpenRead(caminho);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static void TentarApagar(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return;
        // Deletion is best effort: errors are swallowed, and a null or blank path is ignored.
        try { if (File.Exists(caminho)) File.Delete(caminho); } catch { }
    }

    /// <summary>
    /// Troca o .exe pela versão já baixada. Não dá pra substituir um .exe que
    /// está rodando, então quem faz é um script .cmd que espera o processo
    /// atual fechar e aí move o arquivo pronto no lugar, e reabre o app.
    /// </summary>
    private bool AplicarAtualizacaoBaixada(bool reabrir, bool encerrar)
    {
        // Returns false without doing anything when there is no ready file, no update info or no
        // process path.
        var novo = _atualizacaoPronta;
        var aplicacao = Environment.ProcessPath;
        if (novo is null || _atualizacao is null || string.IsNullOrWhiteSpace(aplicacao))
            return false;

        try
        {
            // Última barreira antes do .cmd mover algo no lugar do executável
            // que está rodando. Aborta com aviso no log em vez de aplicar.
            var erroFinal = ValidarAtualizacao(novo, _atualizacao, esperadoPelaRede: null);
            if (erroFinal is not null)
                throw new InvalidOperationException(erroFinal);

            var pasta = Path.GetDirectoryName(aplicacao)!;
            var script = Path.Combine(pasta, "asgard-atualiza.cmd");
            // The process id is written into the script, which polls tasklist every second until
            // this process is gone and only then moves the new file over the executable.
            var pid = Environment.ProcessId;

            // O script espera este processo sumir da lista de processos
            // antes de mover o executável novo.
            var partes = new List<string>
            {
                "@echo off",
                ":espera",
                $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto espera)",
                $"move /y \"{novo}\" \"{aplicacao}\" >nul",
            };
            if (reabrir)
                // Título vazio: o cmd.exe interpreta a primeira string entre
                // aspas em `start` como TÍTULO da janela, não como o exe.
                partes.Add($"start \"\" \"{aplicacao}\"");
            // The script ends by deleting itself; %~f0 is the script's own full path.
            partes.Add("del \"%~f0\"");

            // Lines are joined with CRLF for cmd.exe. UseShellExecute is needed to run a .cmd
            // file, and the window stays hidden.
            File.WriteAllText(script, string.Join("\r\n", partes));
            Process.Start(new ProcessStartInfo
            {
                FileName = script,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = pasta,
            });

            Log(reabrir
                ? $"Aplicando a versão {_atualizacao.Version}. O aplicativo reabre sozinho."
                : encerrar
                    ? $"Aplicando a versão {_atualizacao.Version}. O aplicativo fecha agora e abre atualizado quando você abrir de novo."
                    : $"Aplicando a versão {_atualizacao.Version} ao fechar. Abre atualizado na próxima vez.");
            // Cleared so a later OnClosing does not write and launch a second script.
            _atualizacaoPronta = null;

            // Fecha agora pra o script pegar o .exe livre.
            if (encerrar)
            {
                // _fechandoConfirmado makes OnClosing skip the minimize and ask path, so the
                // shutdown really ends the process and frees the executable.
                _fechandoConfirmado = true;
                Application.Current.Shutdown();
            }

            return true;
        }
        catch (Exception ex)
        {
            // Erro na aplicação aparece no log.
            Log("Não consegui aplicar a atualização: " + ex.Message);
            // A file that fails here is deleted and the failure notice is shown, so the next check
            // downloads it again.
            _atualizacaoPronta = null;
            TentarApagar(novo);
            MostrarAtualizacaoFalhou(_atualizacao.Version);
            return false;
        }
    }

    private void AtualizarAgora_Click(object? sender, RoutedEventArgs? e)
    {
        if (_atualizacaoPronta is null) return;
        // The automation is stopped first, then the update is applied with reopen and immediate
        // exit.
        StopAutomationInternal();
        AplicarAtualizacaoBaixada(reabrir: true, encerrar: true);
    }

    /// <summary>
    /// Atualização obrigatória já baixada é aplicada assim que a automação pausa.
    /// </summary>
    private void AplicarAtualizacaoSePausou()
    {
        // Only a mandatory update is applied on pause; an optional one waits for the window to
        // close.
        if (_atualizacaoPronta is null || _atualizacao?.Required != true) return;
        AplicarAtualizacaoBaixada(reabrir: false, encerrar: true);
    }

    /// <summary>O X segue a escolha guardada, ou pergunta na tela.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // A cancel from the base class or another handler is respected before anything else runs.
        base.OnClosing(e);
        if (e.Cancel) return;

        // Com acesso ao app, o X minimiza ou fecha conforme a escolha feita na
        // pergunta do X; sem escolha, pergunta na tela. O menu CONTA oferece
        // "Fechar o app" a qualquer hora.
        if (!_fechandoConfirmado && _currentUser?.HasAppAccess == true)
        {
            if (_config.AoFechar == "minimizar")
            {
                e.Cancel = true;
                WindowState = WindowState.Minimized;
                return;
            }
            if (_config.AoFechar != "fechar")
            {
                e.Cancel = true;
                MostrarPerguntaAoFechar();
                return;
            }
        }

        // The microphone is released on every close that gets past the checks above.
        SoltarOMicrofone();

        // Se a atualização já está baixada, aproveita o fechar natural pra
        // aplicar (o .cmd espera este processo sair e troca o .exe).
        if (_atualizacaoPronta is not null)
            AplicarAtualizacaoBaixada(false, encerrar: false);
    }

    private void MostrarPerguntaAoFechar()
    {
        // A second X while the question is still shown counts as confirmation and closes the
        // window.
        if (PerguntaAoFechar.Visibility == Visibility.Visible)
        {
            Log("Fechar: você clicou de novo, então estou fechando.");
            PerguntaAoFechar.Visibility = Visibility.Collapsed;
            _fechandoConfirmado = true;
            Close();
            return;
        }

        // The dashboard is shown first when the automation card is hidden, so the question panel
        // can be seen.
        if (AutomationCard.Visibility != Visibility.Visible)
            ShowDashboard();

        PerguntaAoFechar.Visibility = Visibility.Visible;
        PerguntaAoFechar.BringIntoView();
        Title = "Asgard Chat · Fechar? Escolha na tela";
        Log("Fechar: perguntei na tela se é só minimizar. Clique no X de novo para fechar.");
    }

    /// <summary>
    /// Saves the choice in the config, so later X clicks minimize without asking.
    /// </summary>
    private void SoMinimizar_Click(object? sender, RoutedEventArgs e)
    {
        _config.AoFechar = "minimizar";
        _configStore.Save(_config);
        PerguntaAoFechar.Visibility = Visibility.Collapsed;
        Log("Fechar: o X passa a só minimizar. Pra fechar de verdade, menu CONTA.");
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Saves "fechar" and sets the confirm flag before Close, so OnClosing goes straight through.
    /// </summary>
    private void FecharMesmo_Click(object? sender, RoutedEventArgs e)
    {
        _config.AoFechar = "fechar";
        _configStore.Save(_config);
        PerguntaAoFechar.Visibility = Visibility.Collapsed;
        Log("Fechar: o X passa a fechar sem perguntar.");
        _fechandoConfirmado = true;
        Close();
    }

    /// <summary>
    /// Sets the confirm flag without changing the saved X choice.
    /// </summary>
    private void FecharApp_Click(object? sender, RoutedEventArgs e)
    {
        _fechandoConfirmado = true;
        Close();
    }


    // Aviso de atualização na própria tela, visível e sem depender de abrir
    // menu.
    private void MostrarAtualizacaoBaixando(string versao)
    {
        // All three notices do nothing until the controls exist.
        if (AtualizacaoText is null || AtualizarAgoraButton is null) return;
        AtualizacaoText.Text = $"Baixando a versão {versao} em segundo plano. Nada muda agora.";
        AtualizacaoText.Foreground = Pincel("Ink5");
        AtualizacaoText.Visibility = Visibility.Visible;
        // The "update now" button stays hidden until the file is validated.
        AtualizarAgoraButton.Visibility = Visibility.Collapsed;   // ainda não está pronta pra aplicar
    }

    private void MostrarAtualizacaoPronta()
    {
        if (AtualizacaoText is null || AtualizarAgoraButton is null || _atualizacao is null) return;
        AtualizacaoText.Text = $"Nova versão {_atualizacao.Version} pronta. Atualiza quando você fechar.";
        AtualizacaoText.Foreground = Pincel("Ambar");
        AtualizacaoText.Visibility = Visibility.Visible;
        // The button calls AtualizarAgora_Click, which applies the update at once with a reopen.
        AtualizarAgoraButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Aviso na tela de que o download da versão nova falhou.
    /// </summary>
    private void MostrarAtualizacaoFalhou(string versao)
    {
        if (AtualizacaoText is null || AtualizarAgoraButton is null) return;
        AtualizacaoText.Text = $"Não consegui baixar a versão {versao}. Tento de novo em 6 h.";
        AtualizacaoText.Foreground = Pincel("SangueHi");
        AtualizacaoText.Visibility = Visibility.Visible;
        AtualizarAgoraButton.Visibility = Visibility.Collapsed;
    }


    // ---------------------------------------------------------------
    // SERVIDOR
    // ---------------------------------------------------------------

    private async Task TestGlobalServerAsync()
    {
        // antes holds the previous result, so each connect or fail line is logged only when the
        // result changes. Before any test both lines can appear.
        var antes = _servidorOk;           // pra não repetir a notícia a cada teste
        try
        {
            _server.BaseUrl = _config.ServerUrl;
            var resposta = await _server.TestServerAsync();
            SetInternetAvailability(true);
            _servidorOk = true;

            // o /health diz quantas contas estão no ar
            var m = Regex.Match(resposta ?? "", "\"contas\":(\\d+)");
            // The account count is read from a "contas" number in the response. If the field is
            // missing, the last known count is kept.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n))
                _contasNaRede = n;

            if (antes != true)
            {
                Log("Conectado à central do Asgard Chat.");
                if (_contasNaRede > 0) Log($"Rede no ar com {_contasNaRede} contas.");
            }
        }
        catch (Exception ex)
        {
            // Any failure of the server test marks the central as unreachable, even when the
            // network itself is up.
            SetInternetAvailability(false,
                "Conexão instável ou servidor indisponível. Tentaremos novamente quando a rede voltar.");
            _servidorOk = false;
            if (antes != false) Log("Central fora do ar: " + ex.Message);
        }
        // Runs after both success and failure, so the display follows the latest result.
        AtualizarQuilha();
    }
}
