// -----------------------------------------------------------------------------
// As rotas da central stand-in: exatamente as que ServerApi e EnvioDeAudio
// chamam, com os códigos e o JSON (camelCase) que eles leem. Erro sempre como
// {"error","code","retryAfterSeconds"}. Sessão pelo cabeçalho X-Viking-Session:
// ausente ou desconhecida dá 401; rota de ADM dá 403 a quem não é.
// -----------------------------------------------------------------------------
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PrileZo.Central;

public sealed record Troca(string? Code, string? Verifier, string? RedirectUri);
public sealed record Cadastro(string? FirstName, string? LastName, string? PhoneNumber, string? ReferredBy);
public sealed record NovoCanal(string? ChannelSlug);
public sealed record AcaoPedida(string? Action, string? Reason);
public sealed record MexidaNaFrase(string? Action, string? Text, int Index);
public sealed record TermoDoEnvio(bool Accepted, string? ChannelSlug, int? IntervalSeconds);
public sealed record EstiloPedido(string? Arquetipo);
public sealed record PedidoDeRascunhos(string? Categoria, int Quantidade);
public sealed record TextoAprovado(string? Texto);
public sealed record MotivoDaRecusa(string? Motivo);
public sealed record AceiteDeVersao(string? Versao, string? Metodo);

public static partial class Rotas
{
    private const string Html = "text/html; charset=utf-8";

    [GeneratedRegex("^[a-z0-9_-]{3,25}$")]
    private static partial Regex SlugValido();

    private static IResult Json(object? o) => Results.Json(o);

    private static IResult Falha(int status, string frase, string? codigo = null, double? espera = null) =>
        Results.Json(Estado.Erro(frase, codigo, espera), statusCode: status);

    private static bool Igual(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static void Mapear(WebApplication app)
    {
        var e = app.Services.GetRequiredService<Estado>();
        var a = e.Ajustes;
        var kick = app.Services.GetRequiredService<LoginDaKick>();

        // Abre a conta da sessão, marca a presença e roda a rota sob a trava do estado.
        IResult Com(HttpContext ctx, Func<Conta, IResult> rota, bool acesso = false, bool adm = false)
        {
            lock (e.Trava)
            {
                var c = e.DaSessao(ctx.Request.Headers["X-Viking-Session"]);
                if (c is null) return Falha(401, "Sua sessão venceu. Entra de novo.", "sessao_invalida");
                c.VistoEm = e.Agora;
                var versao = ctx.Request.Headers["X-Asgard-Versao"].ToString();
                if (versao.Length > 0) c.VersaoCliente = versao;
                if (adm && !e.EhAdm(c)) return Falha(403, "Só ADM.", "so_adm");
                if (acesso && !e.TemAcesso(c))
                {
                    var (codigo, frase) = e.SemAcesso(c);
                    return Falha(403, frase, codigo);
                }
                return rota(c);
            }
        }

        object Login(Conta c, string token) => new
        {
            sessionToken = token, user = e.Usuario(c), accountType = "receiver", senderAuthenticated = e.EmissoraAutenticada(c),
            senderIssue = e.KickExpirou(c) ? Estado.FraseDaKickExpirada : "",
        };

        Conta? Alvo(long id) => e.Contas.GetValueOrDefault(id);

        // ---- público ----

        app.MapGet("/health", () => { lock (e.Trava) return Json(new { ok = true, contas = e.Participantes().Count() }); });

        app.MapGet("/api/update/latest", (HttpContext ctx) =>
        {
            var arquivo = Arquivo(a);
            var versao = a.VersaoDaAtualizacao;
            if (versao.Length == 0 && arquivo is not null) versao = FileVersionInfo.GetVersionInfo(arquivo.FullName).FileVersion ?? "";
            return Json(new
            {
                version = versao,
                downloadUrl = arquivo is null ? "" : $"{ctx.Request.Scheme}://{ctx.Request.Host}/download",
                sha256 = arquivo is null ? null : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(arquivo.FullName))).ToLowerInvariant(),
                sizeBytes = arquivo?.Length,
                required = a.AtualizacaoObrigatoria,
                message = versao.Length == 0 ? "" : $"Versão {versao} disponível.",
            });
        });

        app.MapGet("/download", () => Arquivo(a) is { } f
            ? Results.File(f.FullName, "application/octet-stream", f.Name)
            : Falha(404, "Nenhuma atualização publicada.", "sem_atualizacao"));

        app.MapGet("/api/config/client-policy", () => Json(new
        {
            minMessageLength = a.LetrasMinimas, maxMessageLength = a.LetrasMaximas,
            requiredAutomationMessages = a.FrasesExigidas, maxSavedMessages = a.FrasesMaximas,
        }));

        app.MapGet("/api/config/public", (HttpContext ctx) => Json(new
        {
            clientId = a.ClientId, authorizationEndpoint = $"{ctx.Request.Scheme}://{ctx.Request.Host}/kick/authorize",
            redirectUri = a.RedirectUri, scopes = LoginDaKick.Escopos,
        }));

        app.MapGet("/api/publico/planos", () => Json(new
        {
            chavePix = a.ChavePix, planos = new[] { new { id = a.Plano, dias = a.DiasDoPlano, precoTexto = a.Preco } },
        }));

        app.MapGet("/planos", () => Results.Content($"""
<!DOCTYPE html><html lang="pt-BR"><head><meta charset="utf-8"><title>Planos</title></head><body>
<h1>Planos</h1><p>{WebUtility.HtmlEncode(a.Plano)}: {WebUtility.HtmlEncode(a.Preco)} por {a.DiasDoPlano} dias.</p>
<p>Pix: {WebUtility.HtmlEncode(a.ChavePix.Length > 0 ? a.ChavePix : "a loja ainda não publicou a chave")}</p>
<p>Paga e manda o comprovante pro ADM.</p></body></html>
""", Html));

        // ---- login da Kick (stand-in) e troca do code ----

        app.MapGet("/kick/authorize", (HttpContext ctx) => kick.ErroDoPedido(ctx.Request.Query) is { } erro
            ? Results.Content(PaginaDeErro(erro), Html, statusCode: 400)
            : Results.Content(kick.Pagina(ctx.Request.Query), Html));

        app.MapPost("/kick/authorize", async (HttpContext ctx) =>
        {
            var f = await ctx.Request.ReadFormAsync();
            var pedido = new QueryCollection(f.ToDictionary(k => k.Key, k => k.Value));
            if (kick.ErroDoPedido(pedido) is { } erro) return Results.Content(PaginaDeErro(erro), Html, statusCode: 400);
            return kick.Autorizar(f, out var aviso) is { } destino
                ? Results.Redirect(destino)
                : Results.Content(kick.Pagina(pedido, aviso), Html, statusCode: 400);
        });

        app.MapPost("/api/auth/kick/exchange", (Troca t) =>
        {
            if (kick.Trocar(t.Code ?? "", t.Verifier ?? "", t.RedirectUri ?? "", out var erro) is not { } quem)
                return Falha(400, erro, "invalid_grant");
            lock (e.Trava)
            {
                var c = e.ContaDoLogin(quem.Nick, quem.Id);
                c.VistoEm = e.Agora;
                return Json(Login(c, e.NovaSessao(c.KickUserId)));
            }
        });

        // ---- a conta ----

        app.MapPost("/api/accounts/sender/exchange", (Troca t, HttpContext ctx) => Com(ctx, c =>
        {
            if (kick.Trocar(t.Code ?? "", t.Verifier ?? "", t.RedirectUri ?? "", out var erro) is not { } quem)
                return Falha(400, erro, "invalid_grant");
            if (Igual(quem.Nick, c.Nick))
                return Falha(400, "A conta que comenta é a sua 2ª conta da Kick, não a do seu canal.", "mesma_conta");
            if (e.Contas.Values.Any(o => o != c && Igual(o.Emissora, quem.Nick)))
                return Falha(409, "Esta conta da Kick já comenta por outra conta.", "emissora_em_uso");
            if (!Igual(c.Emissora, quem.Nick)) c.TermoDoEnvio = false;
            c.Emissora = quem.Nick;
            return Json(Login(c, ctx.Request.Headers["X-Viking-Session"].ToString()));
        }));

        app.MapGet("/api/me", (HttpContext ctx) => Com(ctx, c => Json(e.Usuario(c))));

        app.MapGet("/api/accounts/status", (HttpContext ctx) => Com(ctx, c => Json(new
        {
            accountType = "receiver", senderLinked = c.Emissora is not null, senderAuthenticated = e.EmissoraAutenticada(c),
            senderIssue = c.Emissora is null ? "Falta a conta que comenta." : e.KickExpirou(c) ? Estado.FraseDaKickExpirada : "",
        })));

        // Nenhuma rota apaga a conta de envio, então nunca há o que desfazer; uma chave da Kick
        // expirada o stand-in não renova: só vincular a conta de novo.
        app.MapPost("/api/accounts/sender/restore", (HttpContext ctx) => Com(ctx, c => e.KickExpirou(c)
            ? Json(new
            {
                ok = false, accountType = "receiver", senderAuthenticated = false, senderKickName = c.Emissora,
                senderIssue = Estado.FraseDaKickExpirada, code = "kick_expirou",
            })
            : Falha(404, "Nenhuma conta de envio apagada pra desfazer.", "nada_a_desfazer")));

        app.MapPost("/api/access-request", (Cadastro p, HttpContext ctx) => Com(ctx, c =>
        {
            string nome = (p.FirstName ?? "").Trim(), sobrenome = (p.LastName ?? "").Trim(), indicou = (p.ReferredBy ?? "").Trim();
            var digitos = new string((p.PhoneNumber ?? "").Where(char.IsDigit).ToArray());
            var erro = nome.Length < 2 || !nome.Any(char.IsLetter) ? "Escreve seu nome."
                : sobrenome.Length < 2 || !sobrenome.Any(char.IsLetter) ? "Escreve seu sobrenome."
                : digitos.Length is < 10 or > 15 ? "Escreve o telefone com DDD (10 a 15 números)."
                : indicou.Length < 2 || !indicou.Any(char.IsLetterOrDigit) ? "Escreve quem te chamou (nome ou nick)."
                : null;
            if (erro is not null) return Falha(400, erro, "cadastro_incompleto");
            (c.Nome, c.Sobrenome, c.Telefone, c.IndicadoPor, c.CadastroCompleto) = (nome, sobrenome, digitos, indicou, true);
            return Json(e.Usuario(c));
        }));

        app.MapPost("/api/session/disconnect", (HttpContext ctx) => Com(ctx, c =>
        {
            e.Encerrar(ctx.Request.Headers["X-Viking-Session"].ToString());
            return Json(new { ok = true });
        }));

        app.MapGet("/api/participants", (HttpContext ctx) =>
            Com(ctx, c => Json(e.Participantes().Select(e.Usuario).ToList()), acesso: true));

        app.MapGet("/api/dashboard/stats", (HttpContext ctx) => Com(ctx, c =>
        {
            var rede = e.Participantes().ToList();
            var noAr = rede.Count(p => e.Chat.AoVivo(p.Canal));
            return Json(new { onlineChannels = noAr, offlineChannels = rede.Count - noAr, openAccounts = e.Contas.Values.Count(e.AppAberto) });
        }, acesso: true));

        // ---- ADM ----

        app.MapGet("/api/admin/app-presence", (HttpContext ctx) => Com(ctx, c =>
        {
            var users = e.Contas.Values.OrderBy(o => o.Canal, StringComparer.Ordinal).Select(o => new
            {
                kickUserId = o.KickUserId, displayText = $"@{o.Canal} · {e.Usuario(o).FullName}".TrimEnd(' ', '·'),
                appOpen = e.AppAberto(o), versaoCliente = o.VersaoCliente,
            }).ToList();
            var abertos = users.Count(u => u.appOpen);
            return Json(new
            {
                totalAccounts = users.Count, openAccounts = abertos, closedAccounts = users.Count - abertos,
                presenceWindowSeconds = Estado.JanelaDePresenca, users,
            });
        }, adm: true));

        app.MapGet("/api/admin/pending", (HttpContext ctx) =>
            Com(ctx, c => Json(e.Contas.Values.Where(o => !o.Aprovada).Select(e.Usuario).ToList()), adm: true));

        app.MapGet("/api/admin/users", (HttpContext ctx) =>
            Com(ctx, c => Json(e.Contas.Values.Select(e.Usuario).ToList()), adm: true));

        app.MapPost("/api/admin/users/{id:long}/channel", (long id, NovoCanal p, HttpContext ctx) => Com(ctx, c =>
        {
            if (Alvo(id) is not { } alvo) return Falha(404, "Conta não encontrada.", "conta_desconhecida");
            var slug = (p.ChannelSlug ?? "").Trim().Trim('/').ToLowerInvariant();
            if (!SlugValido().IsMatch(slug))
                return Falha(400, "Nome de canal inválido: 3 a 25 letras minúsculas, números, - ou _.", "canal_invalido");
            if (e.Contas.Values.Any(o => o != alvo && o.Canal == slug))
                return Falha(409, "Esse canal já é de outra conta.", "canal_em_uso");
            alvo.Auditoria.Add($"{e.Agora:O} canal {alvo.Canal} → {slug} por @{c.Nick}");
            alvo.Canal = slug;
            return Json(e.Usuario(alvo));
        }, adm: true));

        app.MapPost("/api/admin/users/{id:long}/action", (long id, AcaoPedida p, HttpContext ctx) => Com(ctx, c =>
        {
            if (Alvo(id) is not { } alvo) return Falha(404, "Conta não encontrada.", "conta_desconhecida");
            if (e.Acao(alvo, p.Action ?? "", p.Reason ?? "", c) is { } erro) return Falha(400, erro, "acao_recusada");
            var vence = alvo.VenceEm?.ToString("dd/MM/yyyy") ?? "";
            var feito = p.Action switch
            {
                "approve" => $"aprovada até {vence}", "renew" => $"renovada até {vence}",
                "block" => "bloqueada", _ => "desbloqueada",
            };
            return Json(new { message = $"Conta @{alvo.Canal} {feito}.", user = e.Usuario(alvo) });
        }, adm: true));

        app.MapGet("/api/messages", (HttpContext ctx) =>
            Com(ctx, c => Json(e.Contas.Values.Select(e.Acervo).ToList()), adm: true));

        app.MapPost("/api/admin/messages/{kickUserId:long}", (long kickUserId, MexidaNaFrase p, HttpContext ctx) => Com(ctx, c =>
        {
            if (Alvo(kickUserId) is not { } alvo) return Falha(404, "Conta não encontrada.", "conta_desconhecida");
            return e.MexerNoAcervo(alvo, p.Action ?? "", p.Text ?? "", p.Index) is { } erro
                ? Falha(400, erro, "frase_recusada") : Json(e.Acervo(alvo));
        }, adm: true));

        // ---- acervo ----

        app.MapGet("/api/messages/me", (HttpContext ctx) => Com(ctx, c => Json(e.Acervo(c)), acesso: true));

        app.MapPost("/api/messages/me", (MexidaNaFrase p, HttpContext ctx) => Com(ctx, c =>
            e.MexerNoAcervo(c, p.Action ?? "", p.Text ?? "", p.Index) is { } erro
                ? Falha(400, erro, "frase_recusada") : Json(e.Acervo(c)), acesso: true));

        // ---- automação ----

        app.MapGet("/api/automation/status", (HttpContext ctx) => Com(ctx, c => Json(new
        {
            accepted = c.TermoDoEnvio && e.EmissoraAutenticada(c), channelSlug = c.Emissora ?? "",
            intervalSeconds = e.Intervalo(c), error = e.KickExpirou(c) ? Estado.FraseDaKickExpirada : "",
        })));

        app.MapPost("/api/automation/consent", (TermoDoEnvio t, HttpContext ctx) => Com(ctx, c =>
        {
            if (t.Accepted)
            {
                if (!e.TemAcesso(c)) return Falha(403, e.SemAcesso(c).Frase, e.SemAcesso(c).Codigo);
                if (c.Emissora is null) return Falha(400, "Liga a conta que comenta antes do termo.", "sem_emissora");
                if (!Igual((t.ChannelSlug ?? "").Trim().Trim('/'), c.Emissora))
                    return Falha(400, $"O termo é da conta que comenta, @{c.Emissora}.", "canal_diferente");
            }
            c.TermoDoEnvio = t.Accepted;
            if (t.IntervalSeconds is > 0) c.IntervaloPedido = t.IntervalSeconds;
            return Json(new { ok = true, accepted = c.TermoDoEnvio, channelSlug = c.Emissora ?? "", intervalSeconds = e.Intervalo(c) });
        }));

        app.MapGet("/api/automation/diagnostic", (HttpContext ctx) => Com(ctx, c => Json(Diagnostico(e, c))));

        // send-next é a forma antiga: a mesma rodada, e o app só lê "message".
        foreach (var rota in new[] { "/api/automation/send-channel", "/api/automation/send-next" })
            app.MapPost(rota, (HttpContext ctx) => Com(ctx, c =>
            {
                var ciclo = e.Enviar(c);
                if (ciclo.Esperar is { } s) ctx.Response.Headers.RetryAfter = s.ToString("0");
                return Results.Json(ciclo.Corpo, statusCode: ciclo.Status);
            }));

        app.MapGet("/api/envios/me", (int? limit, HttpContext ctx) => Com(ctx, c =>
        {
            var entregues = c.Envios.Where(x => x.Resultado == "entregue").ToList();
            return Json(new
            {
                total = c.Envios.Count, entregues = entregues.Count,
                resumo = new
                {
                    entregues = entregues.Count, recusados = c.Envios.Count(x => x.Resultado == "recusado"),
                    pulados = c.Envios.Count(x => x.Resultado == "pulado"),
                    canaisAlcancados = entregues.Select(x => x.Canal).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    ultimoEnvio = entregues.LastOrDefault()?.Em,
                },
                itens = c.Envios.AsEnumerable().Reverse().Take(Math.Clamp(limit ?? 100, 1, 500)).ToList(),
            });
        }));

        // ---- sugestões (Heimdall) ----

        int Vagas(Conta c) => Math.Max(0, a.FrasesMaximas - c.Frases.Count - c.Rascunhos.Count);

        List<object> Pendentes(Conta c) => c.Rascunhos.Select(r => (object)new
        {
            id = r.Id, texto = r.Texto, podeAprovar = c.Frases.Count < a.FrasesMaximas && e.Valida(r.Texto),
        }).ToList();

        app.MapGet("/api/rascunhos", (HttpContext ctx) => Com(ctx, c => Json(new
        {
            persona = c.Persona, vagas = Vagas(c), validas = e.Validas(c), exigidas = a.FrasesExigidas,
            minimo = a.LetrasMinimas, maximo = a.LetrasMaximas, servicoLigado = a.HeimdallLigado, maximoSalvas = a.FrasesMaximas,
            estilos = Escritor.Estilos.Select(s => new { id = s.Id, nome = s.Nome }).ToList(),
            pendentes = Pendentes(c), jogos = Array.Empty<object>(), plano = a.Plano,
        }), acesso: true));

        app.MapPost("/api/rascunhos/persona", (EstiloPedido p, HttpContext ctx) => Com(ctx, c =>
        {
            if (Escritor.Estilos.FirstOrDefault(s => s.Id == p.Arquetipo) is not { } estilo)
                return Falha(400, "Esse estilo não existe. Escolhe um da lista.", "estilo_desconhecido");
            c.Persona = new Persona(estilo.Id, estilo.Nome, estilo.Interesses, Escritor.NaoFalarPadrao);
            return Json(new { ok = true, persona = c.Persona });
        }, acesso: true));

        app.MapPost("/api/rascunhos/gerar", (PedidoDeRascunhos p, HttpContext ctx) => Com(ctx, c =>
        {
            if (!a.HeimdallLigado) return Falha(503, "O Heimdall está desligado na central.", "heimdall_desligado");
            if (c.Persona is null) return Falha(400, "Escolhe um estilo antes de pedir sugestões.", "sem_estilo");
            if (c.Rascunhos.Count > 0)
                return Falha(409, "Decide as sugestões que já estão aí e o Heimdall escreve mais.", "sugestoes_pendentes");
            if (Vagas(c) == 0) return Falha(409, "Seu acervo está cheio: apaga uma frase pra abrir vaga.", "acervo_cheio");

            var quantas = Math.Clamp(p.Quantidade, 1, Math.Min(Vagas(c), 10));
            var textos = Escritor.Escrever(c.Persona, p.Categoria ?? "", quantas, c.Escritos);
            c.Escritos += quantas;
            var vetos = c.Persona.NaoFalar.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            int barrados = 0, invalidos = 0;
            var descartadas = new List<object>();
            foreach (var texto in textos.Select(t => t.Trim()))
            {
                var motivo = vetos.Any(v => texto.Contains(v, StringComparison.OrdinalIgnoreCase)) ? "fala de assunto vetado"
                    : c.Frases.Concat(c.Rascunhos.Select(r => r.Texto)).Any(f => Igual(f.Trim(), texto)) ? "repetida"
                    : !e.Valida(texto) ? "fora do tamanho do acervo" : null;
                if (motivo is null) { c.Rascunhos.Add(new Rascunho(e.Proximo(), texto)); continue; }
                if (motivo == "fora do tamanho do acervo") invalidos++; else barrados++;
                descartadas.Add(new { motivo });
            }
            return Json(new { guardados = quantas - barrados - invalidos, barrados, invalidos, descartadas, pendentes = Pendentes(c) });
        }, acesso: true));

        app.MapPost("/api/rascunhos/{id:long}/aprovar", (long id, TextoAprovado p, HttpContext ctx) => Com(ctx, c =>
        {
            if (c.Rascunhos.FirstOrDefault(r => r.Id == id) is not { } rascunho)
                return Falha(404, "Essa sugestão não está mais aí.", "sugestao_desconhecida");
            var texto = string.IsNullOrWhiteSpace(p.Texto) ? rascunho.Texto : p.Texto.Trim();
            c.Rascunhos.Remove(rascunho);
            if (e.MexerNoAcervo(c, "add", texto, -1) is { } erro)
            {
                c.Rascunhos.Add(rascunho);
                return Falha(400, erro, "frase_recusada");
            }
            return Json(new
            {
                ok = true, aviso = texto == rascunho.Texto ? "" : "Aprovada com a sua edição.",
                pendentes = Pendentes(c), mensagens = e.Acervo(c),
            });
        }, acesso: true));

        app.MapPost("/api/rascunhos/{id:long}/recusar", (long id, MotivoDaRecusa p, HttpContext ctx) => Com(ctx, c =>
            c.Rascunhos.RemoveAll(r => r.Id == id) == 0
                ? Falha(404, "Essa sugestão não está mais aí.", "sugestao_desconhecida")
                : Json(new { ok = true, motivo = p.Motivo ?? "" }), acesso: true));

        // ---- escuta ----

        object Termo(Conta c) => new { exigido = true, versao = Estado.VersaoDoTermo, tetoHorasDia = a.TetoHorasDia, aceite = e.Aceite(c) };

        app.MapGet("/api/escuta/termo", (HttpContext ctx) => Com(ctx, c => Json(Termo(c)), acesso: true));

        app.MapPost("/api/escuta/termo", (AceiteDeVersao p, HttpContext ctx) => Com(ctx, c =>
        {
            if (p.Versao != Estado.VersaoDoTermo)
                return Falha(409, $"O termo em vigor é o {Estado.VersaoDoTermo}. Atualiza o app para ler o novo.", "versao_do_termo");
            (c.TermoDaEscuta, c.TermoAceitoEm) = (p.Versao, e.Agora);
            return Json(Termo(c));
        }, acesso: true));

        app.MapGet("/api/escuta/hoje", (HttpContext ctx) => Com(ctx, c =>
        {
            var hoje = e.Hoje;
            var aceito = e.TermoAceito(c);
            var aoVivo = e.Chat.AoVivo(c.Canal);
            var (code, motivo) = !aceito ? ("sem_termo", "Falta aceitar o termo da escuta.")
                : e.SegundosDeHoje(c) >= a.TetoHorasDia * 3600 ? ("teto_da_conta", "Você usou as horas de escuta de hoje.")
                : !aoVivo ? ("fora_do_ar", "Seu canal não está ao vivo.") : ("", "");
            return Json(new
            {
                dia = hoje.ToString("yyyy-MM-dd"), diaBr = hoje.ToString("dd/MM/yyyy"), canal = c.Canal,
                escuta = new
                {
                    ligada = c.Blocos.Any(b => (e.Agora - b.Em).TotalSeconds < Estado.JanelaDePresenca), liberada = aceito,
                    motivo, code, termo = Termo(c), horas = e.Horas(c),
                    falasValidas = c.Blocos.Count(b => b.Dia == hoje && b.Aproveitada), aoVivo,
                },
            });
        }, acesso: true));

        app.MapPost("/api/escuta", async (HttpContext ctx) =>
        {
            // Lê o corpo inteiro (para a resposta chegar inteira ao app), guardando só até o teto.
            var teto = a.TetoDeBytes;
            using var corpo = new MemoryStream();
            var lote = new byte[81920];
            long lidos = 0;
            int n;
            while ((n = await ctx.Request.Body.ReadAsync(lote)) > 0)
            {
                if (lidos + n <= teto) corpo.Write(lote, 0, n);
                lidos += n;
            }
            return Com(ctx, c =>
            {
                if (lidos > teto) return Falha(413, $"O bloco de áudio passou de {teto} bytes.", "grande_demais");
                if (LerWav(corpo.ToArray(), out var amostras) is { } erro) return Falha(400, erro, "formato_invalido");
                if (!e.TermoAceito(c)) return Falha(409, "Falta aceitar o termo da escuta.", "sem_termo");
                if (!e.Chat.AoVivo(c.Canal))
                    return Falha(409, "Seu canal não está ao vivo. A escuta só vale durante a live.", "fora_do_ar");
                if (e.SegundosDeHoje(c) >= a.TetoHorasDia * 3600)
                {
                    ctx.Response.Headers.RetryAfter = e.SegundosAteAmanha.ToString("0");
                    return Falha(429, "Você usou as horas de escuta de hoje. Volta amanhã.", "teto_da_conta", e.SegundosAteAmanha);
                }
                var segundos = amostras.Length / 16000.0;
                var (aproveitada, motivo) = Transcritor.Julgar(amostras);
                c.Blocos.Add((e.Hoje, segundos, aproveitada, e.Agora));
                return Json(new { aproveitada, motivo, segundos = Math.Round(segundos, 3), horas = e.Horas(c) });
            }, acesso: true);
        });

        // ---- voz ----

        object Voz(Conta c) => new
        {
            versao = Estado.VersaoDaVoz, texto = TextoDaVoz, aceito = c.VozAceita,
            aceitoEm = c.VozAceitaEm?.ToString("O") ?? "", ligado = c.VozLigada,
        };

        app.MapGet("/api/voz/consentimento", (HttpContext ctx) => Com(ctx, c => Json(Voz(c)), acesso: true));

        app.MapPost("/api/voz/consentimento", (AceiteDeVersao p, HttpContext ctx) => Com(ctx, c =>
        {
            if (p.Versao != Estado.VersaoDaVoz)
                return Falha(409, $"O texto em vigor é o {Estado.VersaoDaVoz}. Lê de novo e autoriza.", "versao_da_voz");
            (c.VozAceita, c.VozLigada, c.VozAceitaEm) = (true, true, e.Agora);
            return Json(Voz(c));
        }, acesso: true));

        app.MapPost("/api/voz/consentimento/retirar", (HttpContext ctx) => Com(ctx, c =>
        {
            c.VozLigada = false;
            return Json(Voz(c));
        }, acesso: true));

        // ---- recebidos ----

        app.MapGet("/api/recebidos/ultimos", (int? limit, HttpContext ctx) => Com(ctx, c =>
        {
            var desde = e.Chat.AoVivoDesde(c.Canal)?.ToUnixTimeMilliseconds();
            var inicioDeHoje = e.InicioDoDia(e.Hoje).ToUnixTimeMilliseconds();
            return Json(new
            {
                canal = c.Canal, aoVivo = desde is not null, aoVivoDesde = desde,
                nestaLive = new { entregues = desde is null ? 0 : c.Recebidos.Count(r => r.Em >= desde) },
                hoje = new { entregues = c.Recebidos.Count(r => r.Em >= inicioDeHoje) },
                itens = c.Recebidos.AsEnumerable().Reverse().Take(Math.Clamp(limit ?? 20, 1, 50)).ToList(),
            });
        }, acesso: true));
    }

    private static FileInfo? Arquivo(Ajustes a) =>
        a.ArquivoDaAtualizacao.Length > 0 && new FileInfo(a.ArquivoDaAtualizacao) is { Exists: true } f ? f : null;

    private static string PaginaDeErro(string erro) =>
        $"<!DOCTYPE html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\"><title>Kick (stand-in)</title></head><body><p>{WebUtility.HtmlEncode(erro)}</p></body></html>";

    /// <summary>
    /// Where the send path stops first (access, sender, its Kick token, consent, phrases, a live
    /// channel to receive), each step passed on the way, and how the account's own channel receives.
    /// </summary>
    private static object Diagnostico(Estado e, Conta c)
    {
        var a = e.Ajustes;
        var validas = e.Validas(c);
        var noAr = e.Participantes().Count(p => p != c && e.Chat.AoVivo(p.Canal) && !Igual(p.Canal, c.Canal));
        var checagens = new (string Etapa, bool Passou, string Passo)[]
        {
            ("access", e.TemAcesso(c), "ACESSO: " + (e.TemAcesso(c) ? "liberado" : e.SemAcesso(c).Frase)),
            ("sender_account", c.Emissora is not null, "EMISSORA: " + (c.Emissora is null ? "falta a conta que comenta" : "@" + c.Emissora)),
            ("token", !e.KickExpirou(c), "TOKEN: " + (e.KickExpirou(c) ? Estado.FraseDaKickExpirada : "aceito pela Kick")),
            ("termo", c.TermoDoEnvio, "TERMO: " + (c.TermoDoEnvio ? "autorizado" : "falta autorizar")),
            ("acervo", validas >= a.FrasesExigidas, $"ACERVO: {validas}/{a.FrasesExigidas} frases válidas"),
            ("rede", noAr > 0, $"REDE: {noAr} canal(is) ao vivo para receber"),
        };
        var parou = checagens.FirstOrDefault(x => !x.Passou);
        var passos = checagens.TakeWhile(x => x.Passou).Select(x => x.Passo).ToList();
        if (parou.Etapa is not null) passos.Add(parou.Passo);

        var aoVivo = e.Chat.AoVivo(c.Canal);
        var dias = c.VenceEm is { } v ? v.DayNumber - e.Hoje.DayNumber : -1;
        var (ok, codigo, frase) = !e.TemAcesso(c) ? (false, "fora_da_rede", "Seu canal fica fora da rede até o ADM liberar.")
            : c.Canal.Length == 0 ? (false, "sem_canal", "Seu canal ainda não foi confirmado.")
            : !aoVivo ? (false, "fora_do_ar", $"@{c.Canal} está fora do ar; a rede comenta quando você entrar ao vivo.")
            : e.EmCarencia(c) ? (true, "em_carencia", "Sua assinatura venceu. Renova pra não sair da rede.")
            : dias is >= 0 and <= 7 ? (true, "vencendo", "Seu plano está perto de vencer.")
            : (true, "recebendo", $"@{c.Canal} está ao vivo e recebe os comentários da rede.");
        passos.Add("RECEPCAO: " + frase);
        return new
        {
            ok = parou.Etapa is null, stage = parou.Etapa ?? "pronto", steps = passos,
            recepcao = new { ok, codigo, frase, canal = c.Canal, situacao = aoVivo ? "ao_vivo" : "fora_do_ar", diasRestantes = Math.Max(0, dias) },
        };
    }

    /// <summary>
    /// Reads a WAV: RIFF/WAVE, a PCM "fmt " chunk of 1 channel, 16000 Hz, 16 bits, then "data".
    /// Returns the fault, or null with the samples.
    /// </summary>
    private static string? LerWav(byte[] d, out short[] amostras)
    {
        const string formato = "O áudio precisa ser WAV PCM de 16 kHz, mono, 16 bits.";
        amostras = Array.Empty<short>();
        if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
            return formato;
        var formatoLido = false;
        for (var p = 12; p + 8 <= d.Length;)
        {
            var id = Encoding.ASCII.GetString(d, p, 4);
            var tamanho = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p + 4));
            var inicio = p + 8;
            if (tamanho > (uint)(d.Length - inicio)) return "O WAV veio cortado.";
            var bloco = d.AsSpan(inicio, (int)tamanho);
            if (id == "fmt ")
            {
                formatoLido = bloco.Length >= 16 && BinaryPrimitives.ReadUInt16LittleEndian(bloco) == 1
                    && BinaryPrimitives.ReadUInt16LittleEndian(bloco[2..]) == 1
                    && BinaryPrimitives.ReadUInt32LittleEndian(bloco[4..]) == 16000
                    && BinaryPrimitives.ReadUInt16LittleEndian(bloco[14..]) == 16;
                if (!formatoLido) return formato;
            }
            else if (id == "data")
            {
                if (!formatoLido) return formato;
                amostras = new short[bloco.Length / 2];
                for (var i = 0; i < amostras.Length; i++)
                    amostras[i] = BinaryPrimitives.ReadInt16LittleEndian(bloco[(2 * i)..]);
                return null;
            }
            p = inicio + (int)tamanho + (int)(tamanho & 1);
        }
        return formato;
    }

    private static readonly object TextoDaVoz = new
    {
        titulo = "Autorização de uso da sua voz",
        resumo = "Com esta autorização, o que você fala na live pode virar assunto dos comentários que a sua conta posta na rede.",
        blocos = new[]
        {
            new { titulo = "O QUE A CENTRAL FAZ", itens = new[]
            {
                "Recebe só os trechos de fala que o app separa; silêncio não sai do seu computador.",
                "Usa o que foi dito para sugerir comentários; o áudio não fica guardado.",
            } },
            new { titulo = "O QUE FICA COM VOCÊ", itens = new[]
            {
                "Desmarcar retira a autorização na hora.",
                "Sem ela, a sua conta posta só as frases que você mesmo escreveu.",
            } },
        },
    };
}
