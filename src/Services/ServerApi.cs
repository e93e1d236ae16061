using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrileZo.Models;

namespace PrileZo.Services;

/// <summary>
/// BaseUrl and SessionToken are read on each request, so changing them affects the next call. The
/// version header is fixed when the instance is built.
/// </summary>
public sealed class ServerApi
{
    // Sem teto global no HttpClient: quem manda no prazo é o orçamento de
    // cada operação (ver EnviarAsync).
    private readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Default budget for every call that does not pass its own.
    /// </summary>
    private static readonly TimeSpan PrazoPadrao = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Budget for draft generation only.
    /// </summary>
    private static readonly TimeSpan PrazoDoHeimdall = TimeSpan.FromSeconds(120);

    public string BaseUrl { get; set; } = "https://api.servidor.example";
    public string SessionToken { get; set; } = "";

    public ServerApi()
    {
        // Todo pedido carrega a versão do app (maior.menor.build) para a
        // central saber com que cliente está falando.
        var versao = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName().Version?.ToString(3);
        if (!string.IsNullOrWhiteSpace(versao))
            _http.DefaultRequestHeaders.Add("X-Asgard-Versao", versao);
    }

    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        // Enums are read by name, and with PropertyNameCaseInsensitive, "Enviado" and "enviado"
        // both match.
        options.Converters.Add(new JsonStringEnumConverter());
        // Data em formato inesperado não derruba a leitura.
        options.Converters.Add(new DataTolerante());

        return options;
    }

    private HttpRequestMessage Request(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + path);

        // With no token the header is left out, so public endpoints work before sign-in.
        if (!string.IsNullOrWhiteSpace(SessionToken))
            request.Headers.Add("X-Viking-Session", SessionToken);

        return request;
    }

    // Um orcamento de prazo POR operacao. Cada chamada decide quanto espera;
    // se estoura, vira um fato distinto de "nao tem rede".
    private async Task<HttpResponseMessage> EnviarAsync(
        HttpRequestMessage request, TimeSpan? prazo = null)
    {
        // The budget covers the whole download, since SendAsync buffers the body by default; the
        // later ReadAsStringAsync calls read that buffer after this token is gone.
        using var limite = new CancellationTokenSource(prazo ?? PrazoPadrao);

        try
        {
            return await _http.SendAsync(request, limite.Token);
        }
        catch (OperationCanceledException e) when (limite.IsCancellationRequested)
        {
            throw new CentralDemorouException(e);
        }
        catch (HttpRequestException http) when (http is not SemRedeException)
        {
            throw new SemRedeException(http);
        }
    }

    // O padrão de toda operação: pede, confere se o servidor reprovou e lê o
    // corpo como JSON.
    private async Task<T?> ObterAsync<T>(string path, string? semFrase = null)
    {
        using var request = Request(HttpMethod.Get, path);
        using var response = await EnviarAsync(request);
        await ErrosDoServidor.LancarSeFalhouAsync(response, semFrase);
        // A body that is the JSON literal null yields null, and each caller picks its own default
        // or throws. A body that is not JSON throws JsonException.
        return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), JsonOptions);
    }

    private async Task<string> PostarAsync(string path, object corpo, string? semFrase = null)
    {
        using var request = Request(HttpMethod.Post, path);
        request.Content = JsonContent.Create(corpo);
        using var response = await EnviarAsync(request);
        await ErrosDoServidor.LancarSeFalhouAsync(response, semFrase);
        return await response.Content.ReadAsStringAsync();
    }

    // Central manda a última versão do app.
    public async Task<AppUpdateInfo> GetUpdateInfoAsync()
        => await ObterAsync<AppUpdateInfo>("/api/update/latest") ?? throw new InvalidOperationException("A central não respondeu sobre a atualização.");

    public async Task<string> TestServerAsync()
    {
        using var request = Request(HttpMethod.Get, "/health");
        using var response = await EnviarAsync(request);
        await ErrosDoServidor.LancarSeFalhouAsync(response, "A central está com problema. Já já volta.");
        return await response.Content.ReadAsStringAsync();
    }

    // Resposta vazia vira a política padrão.
    public async Task<ClientPolicy> ClientPolicyAsync()
        => await ObterAsync<ClientPolicy>("/api/config/client-policy") ?? new ClientPolicy();

    public async Task<PublicKickConfig> PublicConfigAsync()
        => await ObterAsync<PublicKickConfig>("/api/config/public") ?? throw new InvalidOperationException("A central está sem configuração. Avisa o suporte.");

    // Chave Pix da loja (endpoint sem auth). Sem chave devolve "".
    public async Task<string> ChavePixAsync()
        => ((await ObterAsync<PlanosPublicos>("/api/publico/planos"))?.ChavePix ?? "").Trim();

    public async Task<LoginResponse> ExchangeAsync(string code, string verifier, string redirectUri)
    {
        // A central faz a troca do code do OAuth2 — o cliente nunca carrega
        // CLIENT_SECRET.
        return JsonSerializer.Deserialize<LoginResponse>(
                await PostarAsync("/api/auth/kick/exchange", new { code, verifier, redirectUri }, "A KICK não confirmou o login. Tenta de novo."),
                JsonOptions)
            ?? throw new InvalidOperationException("A central não devolveu a sessão. Tenta de novo.");
    }

    // Mesmo fluxo PKCE do login normal, amarrado ao usuário atual: o app
    // manda o code e o verifier e a central liga a conta de envio.
    public async Task<LoginResponse> LinkSenderAccountAsync(string code, string verifier, string redirectUri)
    {
        return JsonSerializer.Deserialize<LoginResponse>(
                await PostarAsync("/api/accounts/sender/exchange", new { code, verifier, redirectUri }, "A KICK não confirmou a conta de envio. Tenta de novo."),
                JsonOptions)
            ?? throw new InvalidOperationException("A central não confirmou a conta de envio. Tenta de novo.");
    }

    public async Task<VikingUser> MeAsync()
        => await ObterAsync<VikingUser>("/api/me") ?? throw new InvalidOperationException("A central não devolveu sua conta. Tenta de novo.");

    // Estado das duas contas. O app decide o que falta.
    public async Task<AccountsStatus> AccountsStatusAsync()
        => await ObterAsync<AccountsStatus>("/api/accounts/status") ?? throw new InvalidOperationException("A central não devolveu o estado das contas. Tenta de novo.");

    // Conta da emissora apagada há pouco (undo de remoção acidental).
    // Null = nada a desfazer, ou 404 — uma central sem este endpoint não
    // assusta a tela.
    public async Task<RestauracaoDaEmissora?> RestaurarEmissoraAsync()
    {
        try
        {
            return JsonSerializer.Deserialize<RestauracaoDaEmissora>(
                await PostarAsync("/api/accounts/sender/restore", new { }),
                JsonOptions);
        }
        catch (ErroDoServidorException e) when (e.Status == 404)
        {
            return null;
        }
    }

    public async Task<List<VikingUser>> ParticipantsAsync()
        => await ObterAsync<List<VikingUser>>("/api/participants") ?? new List<VikingUser>();

    public async Task<VikingUser> SubmitAccessRequestAsync(string firstName, string lastName, string phoneNumber, string referredBy)
    {
        return JsonSerializer.Deserialize<VikingUser>(
            await PostarAsync("/api/access-request", new { firstName, lastName, phoneNumber, referredBy }, "Confere os dados do cadastro e tenta de novo."),
            JsonOptions)
            ?? throw new InvalidOperationException("A central não confirmou o cadastro. Tenta de novo.");
    }

    public async Task<DashboardStats> DashboardStatsAsync()
        => await ObterAsync<DashboardStats>("/api/dashboard/stats") ?? new DashboardStats();

    // Só ADM passa na central — qualquer outro cai em 401/403.
    public async Task<AppPresenceResponse> AppPresenceAsync()
        => await ObterAsync<AppPresenceResponse>("/api/admin/app-presence", "Só ADM vê quem está com o app aberto.") ?? new AppPresenceResponse();

    public async Task<List<VikingUser>> PendingAsync()
        => await ObterAsync<List<VikingUser>>("/api/admin/pending", "Só ADM vê os pendentes.") ?? new List<VikingUser>();

    public async Task<List<VikingUser>> UsersAsync()
        => await ObterAsync<List<VikingUser>>("/api/admin/users", "Só ADM vê a lista de contas.") ?? new List<VikingUser>();

    // Troca o canal pessoal de envio de uma conta. Devolve o usuário já
    // atualizado.
    public async Task<VikingUser> AdminSetChannelAsync(long id, string channelSlug)
    {
        return JsonSerializer.Deserialize<VikingUser>(
                await PostarAsync($"/api/admin/users/{id}/channel", new { channelSlug }, "Não consegui trocar o canal. Confere o nome e tenta de novo."),
                JsonOptions)
            ?? throw new InvalidOperationException("A central não confirmou a troca do canal.");
    }

    // Resposta vazia ou ilegível vira uma ação vazia.
    public async Task<AcaoDoAdm> ActionAsync(long id, string action, string reason = "")
    {
        string corpo = await PostarAsync($"/api/admin/users/{id}/action", new { action, reason },
            "A central não aceitou a ação. Tenta de novo.");
        try
        {
            // The action has already been accepted by this point, so a bad body must not turn it
            // into an error.
            return JsonSerializer.Deserialize<AcaoDoAdm>(corpo, JsonOptions) ?? new AcaoDoAdm();
        }
        catch (JsonException)
        {
            return new AcaoDoAdm();
        }
    }

    public async Task<MessageRecord> MyMessageAsync()
        => await ObterAsync<MessageRecord>("/api/messages/me") ?? new MessageRecord();

    // Só ADM vê as mensagens de todas as contas.
    public async Task<List<MessageRecord>> MessagesAsync()
        => await ObterAsync<List<MessageRecord>>("/api/messages", "Só ADM vê as mensagens de todo mundo.") ?? new List<MessageRecord>();

    // ADM edita a mensagem pessoal de outra conta — action: "add" (acrescenta
    // no fim), "edit" (index: posição da frase) ou "delete" (index: posição
    // da frase). O retorno da central é ignorado.
    public async Task AdminAddMessageAsync(long kickUserId, string text)
        => await AdminMessageActionAsync(kickUserId, "add", text, index: -1);

    public async Task AdminEditMessageAsync(long kickUserId, int index, string text)
        => await AdminMessageActionAsync(kickUserId, "edit", text, index);

    public async Task AdminDeleteMessageAsync(long kickUserId, int index)
        => await AdminMessageActionAsync(kickUserId, "delete", "", index);

    private async Task AdminMessageActionAsync(long kickUserId, string action, string text, int index)
    {
        await PostarAsync($"/api/admin/messages/{kickUserId}", new { action, text, index },
            "A central não aceitou a mensagem. Tenta de novo.");
    }

    public async Task<MessageRecord> AddMyMessageAsync(string text)
        => await MessageActionAsync("add", text, index: -1);

    public async Task<MessageRecord> EditMyMessageAsync(int index, string text)
        => await MessageActionAsync("edit", text, index);

    public async Task<MessageRecord> DeleteMyMessageAsync(int index)
        => await MessageActionAsync("delete", "", index);

    private async Task<MessageRecord> MessageActionAsync(string action, string text, int index)
    {
        return JsonSerializer.Deserialize<MessageRecord>(
            await PostarAsync("/api/messages/me", new { action, text, index }, "A central não aceitou a mensagem. Tenta de novo."),
            JsonOptions)
            ?? new MessageRecord();
    }

    public async Task<(bool Accepted, string ChannelSlug, int IntervalSeconds, string Error)> AutomationStatusAsync()
    {
        using var request = Request(HttpMethod.Get, "/api/automation/status");
        using var response = await EnviarAsync(request);
        await ErrosDoServidor.LancarSeFalhouAsync(response);

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var root = document.RootElement;
        // Only a JSON true counts; "true" as a string or 1 reads as false.
        bool accepted = root.TryGetProperty("accepted", out var acceptedProp) && acceptedProp.ValueKind == JsonValueKind.True;
        string channelSlug = root.TryGetProperty("channelSlug", out var channelProp) ? channelProp.GetString() ?? "" : "";
        // A missing, fractional or out-of-range interval falls back to 30 (12.5 gives 30).
        int interval = root.TryGetProperty("intervalSeconds", out var intervalProp) && intervalProp.TryGetInt32(out var value) ? value : 30;
        string error = root.TryGetProperty("error", out var errorProp) && errorProp.ValueKind == JsonValueKind.String ? errorProp.GetString() ?? "" : "";
        return (accepted, channelSlug, interval, error);
    }

    public async Task SaveAutomationConsentAsync(bool accepted, string channelSlug, int? intervalSeconds = null)
    {
        var body = new Dictionary<string, object> { ["accepted"] = accepted, ["channelSlug"] = channelSlug };
        // null, zero and negative intervals are left out of the body entirely.
        if (intervalSeconds is > 0) body["intervalSeconds"] = intervalSeconds.Value;
        await PostarAsync("/api/automation/consent", body, "A central não gravou o termo. Tenta de novo.");
    }

    // Checagem do canal antes de enviar: a central diz o que falta para o
    // envio ficar liberado, para a interface mostrar o passo a seguir.
    public async Task<Diagnostico?> AutomationDiagnosticAsync()
        => await ObterAsync<Diagnostico>("/api/automation/diagnostic");

    // Pede à central o envio da próxima mensagem no canal. A resposta traz o
    // resultado do envio e quanto tempo o app deve esperar antes do próximo.
    // Ex de retorno: {"ok":true,"nextIntervalSeconds":13}.
    public async Task<EnvioResultado> SendAutomationAsync()
    {
        using var request = Request(HttpMethod.Post, "/api/automation/send-channel");
        request.Content = JsonContent.Create(new { });

        // O resultado é decidido pelo código de status; o corpo só completa.
        using var response = await EnviarAsync(request);
        // 401 throws before the body is read. Every other status becomes an EnvioResultado, never
        // an exception from here.
        int status = (int)response.StatusCode;
        if (status == 401) throw new SessaoVencidaException();
        var body = await response.Content.ReadAsStringAsync();
        var (message, code, retryAfter) = ErrosDoServidor.LerErro(body);

        // null when the body is not a JSON object; Texto and Inteiro then give "" and null.
        var documento = ObjetoJson(body);

        // Um body atípico (HTML de proxy, 502, 504) não vira exceção:
        // Texto(...) devolve "" e o resultado segue com o que deu pra montar.
        var resultado = new EnvioResultado
        {
            Status = status,
            Codigo = code,
            Reason = Texto(documento, "reason"),
            Slug = Texto(documento, "slug"),
            Index = Inteiro(documento, "index"),
            Message = message ?? Texto(documento, "message")
        };

        // Every 2xx lands here, not only 200.
        if (response.IsSuccessStatusCode)
        {
            // ok:true = foi enviado de fato. Qualquer outro 200 é um ciclo
            // pulado — outra espera.
            bool enviado = documento is { } d
                           && d.TryGetProperty("ok", out var ok)
                           && ok.ValueKind == JsonValueKind.True;

            resultado.Tipo = enviado ? EnvioTipo.Enviado : EnvioTipo.Pulo;
            // A real send with no nextIntervalSeconds waits 0. A skipped 200 uses the same wait
            // rule as a 429.
            resultado.EsperarSegundos = enviado
                ? (Inteiro(documento, "nextIntervalSeconds") ?? 0)
                : ErrosDoServidor.EsperaDoLimite(response, retryAfter);
            return resultado;
        }

        if (status == 429)
        {
            // skipped:true means the central itself skipped the cycle; a bare 429 is treated as
            // the Kick limit. Both wait the same way.
            bool pulado = documento is { } d
                          && d.TryGetProperty("skipped", out var sk)
                          && sk.ValueKind == JsonValueKind.True;

            resultado.Tipo = pulado ? EnvioTipo.Pulo : EnvioTipo.Cadencia;
            resultado.EsperarSegundos = ErrosDoServidor.EsperaDoLimite(response, retryAfter);
            return resultado;
        }

        if (status == 403)
        {
            // No wait is set here.
            resultado.Tipo = EnvioTipo.SemAcesso;
            resultado.Message = message ?? "Sem acesso. Fala com o ADM.";
            return resultado;
        }

        // 400: acervo insuficiente, acesso ao Kick expirado ou outro erro.
        if (status == 400)
        {
            // `acervo_insuficiente` é o que a central manda quando o acervo
            // não tem o que compor este envio; sem código, cai no texto.
            bool acervo = code == "acervo_insuficiente"
                          || (code is null
                              && (message ?? "").Contains("obrigatorias", StringComparison.OrdinalIgnoreCase)
                              && (message ?? "").Contains("validas", StringComparison.OrdinalIgnoreCase));
            bool kickExpirou = code == "kick_expirou"
                               || (code is null && (message ?? "").Contains("expirou", StringComparison.OrdinalIgnoreCase));

            resultado.Tipo = acervo ? EnvioTipo.SemAcervo
                : kickExpirou ? EnvioTipo.KickExpirou
                : EnvioTipo.Erro;
            resultado.Message = message ?? "Não consegui completar agora. Tenta de novo em instantes.";
            // Only the generic error waits 60s; acervo and expired access return 0, so the caller
            // must decide what to do with them.
            resultado.EsperarSegundos = resultado.Tipo == EnvioTipo.Erro ? 60 : 0;
            return resultado;
        }

        resultado.Tipo = EnvioTipo.Erro;
        // 60s entre tentativas: dá fôlego ao gateway sem martelar a central.
        resultado.EsperarSegundos = 60;
        // 4xx restante: o texto da central basta. 5xx é erro de gateway: o
        // texto cru pode ser HTML de proxy, então vai a frase que instrui.
        resultado.Message = status < 500
            ? (message ?? "Não consegui completar agora. Tenta de novo em instantes.")
            : ErrosDoServidor.FraseQueInstrui(message) ?? "A central está com problema. Já já volta.";
        return resultado;
    }

    // Lê o corpo como documento JSON. JsonException vira null: analisar um
    // resultado atípico (HTML de proxy, 502, 504) nunca pode derrubar o envio.
    private static JsonElement? ObjetoJson(string corpo)
    {
        string trecho = corpo.Trim();
        // Cheap rejection of HTML or empty bodies before parsing. Leading whitespace is already
        // gone after Trim.
        if (!trecho.StartsWith('{')) return null;

        try
        {
            using var documento = JsonDocument.Parse(trecho);
            // Clone is required because the document is disposed at the end of the using, taking
            // RootElement's memory with it. A JSON array or number also yields null.
            return documento.RootElement.ValueKind == JsonValueKind.Object
                ? documento.RootElement.Clone()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Quem não responde diz "" — o chamador já trata string vazia como ausente.
    private static string Texto(JsonElement? raiz, string campo)
        => raiz is { } documento && documento.TryGetProperty(campo, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? ""
            : "";

    // Arredondado pra cima: espera o tempo que FALTA, nunca menos.
    private static int? Inteiro(JsonElement? raiz, string campo)
        => raiz is { } documento && documento.TryGetProperty(campo, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var d)
            ? (int)Math.Ceiling(d)
            : null;

    // "COOLDOWN" quando o servidor pediu para tentar de novo em instantes
    // (429). Outras falhas saem como exceção via LancarSeFalhouAsync.
    public async Task<string> SendNextAutomationMessageAsync()
    {
        using var request = Request(HttpMethod.Post, "/api/automation/send-next");
        request.Content = JsonContent.Create(new { });
        using var response = await EnviarAsync(request);
        // 429 is checked before LancarSeFalhouAsync so that cooldown comes back as a value instead
        // of an exception.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            return "COOLDOWN";
        await ErrosDoServidor.LancarSeFalhouAsync(response, "A central não conseguiu enviar agora.");
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return document.RootElement.TryGetProperty("message", out var p) ? p.GetString() ?? "" : "";
    }

    // Pede à central que encerre a sessão. A resposta não é conferida.
    public async Task DisconnectAsync()
    {
        using var request = Request(HttpMethod.Post, "/api/session/disconnect");
        request.Content = JsonContent.Create(new { });
        // The response is only disposed; failures from EnviarAsync, such as no network or a
        // timeout, still propagate.
        using var response = await EnviarAsync(request);
    }

    public async Task<ExtratoDeEnvios> MeusEnviosAsync(int limite = 100)
        => await ObterAsync<ExtratoDeEnvios>($"/api/envios/me?limit={limite}") ?? new ExtratoDeEnvios();

    public async Task<HeimdallEstado> HeimdallEstadoAsync()
        => await ObterAsync<HeimdallEstado>("/api/rascunhos", "Não consegui carregar as sugestões agora.") ?? new HeimdallEstado();

    public async Task HeimdallEscolherEstiloAsync(string arquetipo)
    {
        await PostarAsync("/api/rascunhos/persona", new { arquetipo });
    }

    // A geração leva mais que o prazo padrão, por isso usa PrazoDoHeimdall.
    public async Task<HeimdallLote> HeimdallGerarAsync(string categoria, int quantidade)
    {
        using var request = Request(HttpMethod.Post, "/api/rascunhos/gerar");
        request.Content = JsonContent.Create(new { categoria, quantidade });
        using var response = await EnviarAsync(request, PrazoDoHeimdall);
        await ErrosDoServidor.LancarSeFalhouAsync(response);
        // Same options as the other reads, so enums and dates parse the same way.
        return await response.Content.ReadFromJsonAsync<HeimdallLote>(JsonOptions)
            ?? new HeimdallLote();
    }

    // `texto` leva a versão editada da sugestão a aprovar.
    public async Task<HeimdallAprovacao> HeimdallAprovarAsync(long id, string texto)
    {
        return JsonSerializer.Deserialize<HeimdallAprovacao>(
                await PostarAsync($"/api/rascunhos/{id}/aprovar", new { texto }),
                JsonOptions)
            ?? new HeimdallAprovacao();
    }

    public async Task HeimdallRecusarAsync(long id, string motivo = "")
    {
        await PostarAsync($"/api/rascunhos/{id}/recusar", new { motivo });
    }

    public async Task<TermoDaEscuta> TermoDaEscutaAsync()
        => await ObterAsync<TermoDaEscuta>("/api/escuta/termo", "Não consegui carregar o termo da escuta agora.") ?? new TermoDaEscuta();

    public async Task AceitarTermoDaEscutaAsync(string versao)
    {
        // metodo is always "app"; only the version varies.
        await PostarAsync("/api/escuta/termo", new { versao, metodo = "app" });
    }

    public async Task<ConsentimentoDaVoz> ConsentimentoDaVozAsync()
        => await ObterAsync<ConsentimentoDaVoz>("/api/voz/consentimento", "Não consegui carregar a autorização agora.") ?? new ConsentimentoDaVoz();

    public async Task AutorizarVozAsync(string versao)
    {
        // Same body shape as the listening term: the version plus the fixed method "app".
        await PostarAsync("/api/voz/consentimento", new { versao, metodo = "app" });
    }

    public async Task RetirarVozAsync()
    {
        await PostarAsync("/api/voz/consentimento/retirar", new { });
    }

    public async Task<EscutaDeHoje> EscutaDeHojeAsync()
        => await ObterAsync<EscutaDeHoje>("/api/escuta/hoje?limit=1", "Não consegui falar com a central sobre a escuta agora.") ?? new EscutaDeHoje();

    public async Task<RecebidosUltimos> RecebidosUltimosAsync(int limit = 20)
    {
        // Example: 0 asks for 1 and 200 asks for 50.
        var quantidade = Math.Clamp(limit, 1, 50);
        return await ObterAsync<RecebidosUltimos>($"/api/recebidos/ultimos?limit={quantidade}", "Não consegui carregar os comentários recebidos agora.") ?? new RecebidosUltimos();
    }

}
