// -----------------------------------------------------------------------------
// O estado da central stand-in, todo em memória, e as regras dela: contas e
// papéis, sessões, assinatura (vencimento, carência, vencida) contada das datas,
// acervo de frases contra a política, o envio com a cadência, o extrato, os
// recebidos e as horas de escuta do dia. Quem chama segura a Trava.
// -----------------------------------------------------------------------------
using System.Globalization;
using System.Security.Cryptography;

namespace PrileZo.Central;

// Mesmos nomes do UserRole do app: vão pelo nome no JSON.
public enum Papel { Pending, User, Admin, Owner }

public sealed class Conta
{
    public long KickUserId;
    public string Nick = "";
    public string Canal = "";
    public Papel Papel = Papel.Pending;
    public bool Aprovada, Bloqueada, CadastroCompleto;
    public string Nome = "", Sobrenome = "", Telefone = "", IndicadoPor = "";
    public string? Emissora;
    public DateOnly? VenceEm;
    public readonly List<string> Auditoria = new();
    public readonly List<string> Frases = new();
    public int ProximaFrase, ProximoCanal;
    public bool TermoDoEnvio;
    public int? IntervaloPedido;
    public DateTimeOffset? UltimoEnvio;
    public readonly List<EnvioFeito> Envios = new();
    public readonly List<Recebido> Recebidos = new();
    public Persona? Persona;
    public readonly List<Rascunho> Rascunhos = new();
    public int Escritos;
    public string TermoDaEscuta = "";
    public DateTimeOffset? TermoAceitoEm;
    public readonly List<(DateOnly Dia, double Segundos, bool Aproveitada, DateTimeOffset Em)> Blocos = new();
    public bool VozAceita, VozLigada;
    public DateTimeOffset? VozAceitaEm;
    public DateTimeOffset VistoEm;
    public string VersaoCliente = "";
}

public sealed record Cobranca(int DiasPadrao, string PrecoTexto);
public sealed record Usuario(long KickUserId, string Name, string FullName, string ReferredBy, Papel Role, bool Approved,
    bool Blocked, bool HasCompleteAccessRequest, bool HasVerifiedReceiverAccount, bool HasSenderAccount, string SenderKickName,
    string ReceiverKickName, string ReceiverChannelSlug, string AuthorizedChannelSlug, string ChannelSlug, string Plano,
    DateOnly? AssinaturaVenceEm, string? AssinaturaCarenciaAte, bool SubscriptionOverdue, bool IsSubscriptionExempt, Cobranca Cobranca);
public sealed record Detalhe(int Index, string Texto, bool Valida);
public sealed record Acervo(long KickUserId, List<string> Messages, List<Detalhe> Detalhes);
public sealed record EnvioFeito(long Id, string Em, string Canal, string Resultado, string Jogo, string Texto, string Motivo);
public sealed record Recebido(long Id, long Em, string Nick, string Texto, string Origem);
public sealed record Persona(string Arquetipo, string NomePersona, string Interesses, string NaoFalar);
public sealed record Rascunho(long Id, string Texto);

/// <summary>What one send cycle came to: the HTTP status and the body to answer with.</summary>
public sealed record Ciclo(int Status, object Corpo, double? Esperar = null);

public sealed class Estado(Ajustes ajustes, ChatDaKick chat, TimeProvider relogio)
{
    /// <summary>Every read and change of the state happens under this lock.</summary>
    public readonly object Trava = new();
    public readonly Dictionary<long, Conta> Contas = new();
    private readonly Dictionary<string, (long Id, DateTimeOffset Criada)> _sessoes = new(StringComparer.Ordinal);
    private long _sequencia;

    public const int JanelaDePresenca = 120;
    public const string VersaoDoTermo = "escuta-v2";
    public const string VersaoDaVoz = "voz-v1";
    private static readonly TimeSpan Fuso = TimeSpan.FromHours(-3);
    private static readonly TimeSpan DuracaoDaSessao = TimeSpan.FromDays(30);

    public Ajustes Ajustes => ajustes;
    public ChatDaKick Chat => chat;
    public DateTimeOffset Agora => relogio.GetUtcNow();
    /// <summary>Days turn at midnight in Brasília time (UTC−3).</summary>
    public DateOnly Hoje => DateOnly.FromDateTime(Agora.ToOffset(Fuso).DateTime);
    public long Proximo() => ++_sequencia;

    // ---- contas e sessões ----

    /// <summary>
    /// The account a Kick sign-in lands on, created on first sight. The owner is the nick named by
    /// Central:Dono, or the very first account when none is named; it starts approved with one
    /// plan period. Everyone else starts pending.
    /// </summary>
    public Conta ContaDoLogin(string nick, long id)
    {
        if (Contas.TryGetValue(id, out var conta)) return conta;
        var dono = ajustes.Dono.TrimStart('@');
        var ehDono = dono.Length > 0 ? string.Equals(dono, nick, StringComparison.OrdinalIgnoreCase) : Contas.Count == 0;
        conta = new Conta { KickUserId = id, Nick = nick, Canal = nick.ToLowerInvariant(), VistoEm = Agora };
        if (ehDono)
        {
            conta.Papel = Papel.Owner;
            conta.Aprovada = true;
            conta.VenceEm = Hoje.AddDays(ajustes.DiasDoPlano);
        }
        Contas[id] = conta;
        return conta;
    }

    public string NovaSessao(long id)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        _sessoes[token] = (id, Agora);
        return token;
    }

    public void Encerrar(string token) => _sessoes.Remove(token);

    /// <summary>The account behind a session token; null when unknown or older than 30 days.</summary>
    public Conta? DaSessao(string? token)
    {
        if (string.IsNullOrWhiteSpace(token) || !_sessoes.TryGetValue(token, out var s)) return null;
        if (Agora - s.Criada > DuracaoDaSessao)
        {
            _sessoes.Remove(token);
            return null;
        }
        return Contas.GetValueOrDefault(s.Id);
    }

    // ---- assinatura ----

    public DateOnly? CarenciaAte(Conta c) => c.VenceEm?.AddDays(ajustes.DiasDeCarencia);

    /// <summary>Overdue once today is past the due date plus the grace days.</summary>
    public bool Vencida(Conta c) => c.Aprovada && CarenciaAte(c) is { } ate && Hoje > ate;

    public bool EmCarencia(Conta c) => !Vencida(c) && c.VenceEm is { } v && Hoje > v;

    public bool TemAcesso(Conta c) => c.Aprovada && !c.Bloqueada && !Vencida(c) && c.Papel != Papel.Pending;

    public bool EhAdm(Conta c) => c.Papel is Papel.Admin or Papel.Owner && !c.Bloqueada;

    public const string FraseDaKickExpirada = "O acesso da conta de envio à Kick expirou. Vincula a conta de envio de novo.";

    /// <summary>The sender is listed in Central:KickExpirada: its Kick access lapsed.</summary>
    public bool KickExpirou(Conta c) => c.Emissora is { } n && ajustes.KickExpirada.Contains(n.ToLowerInvariant());

    /// <summary>A sender is linked and Kick still takes its access.</summary>
    public bool EmissoraAutenticada(Conta c) => c.Emissora is not null && !KickExpirou(c);

    /// <summary>Why an account has no access, as the code and phrase of a 403.</summary>
    public (string Codigo, string Frase) SemAcesso(Conta c) =>
        c.Bloqueada ? ("bloqueada", "Sua conta foi bloqueada. Fala com o ADM.")
        : Vencida(c) ? ("assinatura_vencida", "Sua assinatura venceu. Renova e o ADM libera.")
        : ("aguardando_aprovacao", "Sua conta ainda não foi liberada pelo ADM.");

    /// <summary>
    /// Approve sets the first period (or a fresh one after an overdue stretch); renew adds the
    /// plan's days to the current due date while it still holds, else counts them from today.
    /// </summary>
    public string? Acao(Conta alvo, string acao, string motivo, Conta quem)
    {
        motivo = (motivo ?? "").Trim();
        if (alvo.Papel == Papel.Owner && quem.Papel != Papel.Owner) return "Só o dono mexe na conta do dono.";
        switch (acao)
        {
            case "approve":
                if (alvo.Aprovada) return "Esta conta já está aprovada.";
                if (motivo.Length < 5) return "Escreve o motivo com pelo menos 5 letras.";
                if (!alvo.CadastroCompleto) return "A conta ainda não mandou o cadastro.";
                if (alvo.Emissora is null) return "A conta ainda não ligou a conta que comenta.";
                alvo.Aprovada = true;
                if (alvo.Papel == Papel.Pending) alvo.Papel = Papel.User;
                alvo.VenceEm = Hoje.AddDays(ajustes.DiasDoPlano);
                break;
            case "renew":
                if (!alvo.Aprovada) return "Aprova a conta antes de renovar.";
                if (motivo.Length is > 0 and < 5) return "Ou deixa o motivo em branco, ou escreve pelo menos 5 letras.";
                alvo.VenceEm = (Vencida(alvo) || alvo.VenceEm is null ? Hoje : alvo.VenceEm.Value).AddDays(ajustes.DiasDoPlano);
                break;
            case "block":
                if (alvo == quem) return "Ninguém bloqueia a própria conta.";
                alvo.Bloqueada = true;
                break;
            case "unblock":
                alvo.Bloqueada = false;
                break;
            default:
                return $"Ação desconhecida: {acao}.";
        }
        alvo.Auditoria.Add($"{Agora:O} {acao} por @{quem.Nick}: {motivo}");
        return null;
    }

    public Usuario Usuario(Conta c) => new(c.KickUserId, c.Nick, $"{c.Nome} {c.Sobrenome}".Trim(), c.IndicadoPor, c.Papel,
        c.Aprovada, c.Bloqueada, c.CadastroCompleto, true, c.Emissora is not null, c.Emissora ?? "", c.Nick, c.Canal,
        c.Nick.ToLowerInvariant(), c.Canal, ajustes.Plano, c.VenceEm,
        CarenciaAte(c)?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), Vencida(c), false,
        new Cobranca(ajustes.DiasDoPlano, ajustes.Preco));

    /// <summary>Accounts in the network: with access and a channel.</summary>
    public IEnumerable<Conta> Participantes() =>
        Contas.Values.Where(c => TemAcesso(c) && c.Canal.Length > 0).OrderBy(c => c.Canal, StringComparer.Ordinal);

    public bool AppAberto(Conta c) => (Agora - c.VistoEm).TotalSeconds <= JanelaDePresenca;

    // ---- acervo ----

    /// <summary>A phrase is valid within the policy's length, counted on the trimmed text.</summary>
    public bool Valida(string frase) => frase.Trim().Length >= ajustes.LetrasMinimas && frase.Trim().Length <= ajustes.LetrasMaximas;

    public int Validas(Conta c) => c.Frases.Count(Valida);

    public Acervo Acervo(Conta c) => new(c.KickUserId, c.Frases.ToList(),
        c.Frases.Select((f, i) => new Detalhe(i, f, Valida(f))).ToList());

    public string? ErroDaFrase(string texto) => Valida(texto) ? null
        : $"Cada frase tem entre {ajustes.LetrasMinimas} e {ajustes.LetrasMaximas} caracteres.";

    /// <summary>add, edit (index) or delete (index) one phrase; the fault or null.</summary>
    public string? MexerNoAcervo(Conta c, string acao, string texto, int index)
    {
        texto = (texto ?? "").Trim();
        switch (acao)
        {
            case "add":
                if (c.Frases.Count >= ajustes.FrasesMaximas)
                    return $"Seu acervo está cheio ({ajustes.FrasesMaximas}). Apaga uma frase pra abrir vaga.";
                if (ErroDaFrase(texto) is { } erro) return erro;
                c.Frases.Add(texto);
                return null;
            case "edit":
                if (index < 0 || index >= c.Frases.Count) return "Essa frase não está mais no acervo.";
                if (ErroDaFrase(texto) is { } erroDaEdicao) return erroDaEdicao;
                c.Frases[index] = texto;
                return null;
            case "delete":
                if (index < 0 || index >= c.Frases.Count) return "Essa frase não está mais no acervo.";
                c.Frases.RemoveAt(index);
                if (c.ProximaFrase > index) c.ProximaFrase--;
                return null;
            default:
                return $"Ação desconhecida: {acao}.";
        }
    }

    // ---- envio ----

    public int Intervalo(Conta c) => Math.Max(ajustes.CadenciaSegundos, c.IntervaloPedido ?? 0);

    /// <summary>
    /// One send cycle, checked in this order: access (403), sender account (403 sem_emissora),
    /// the sender's Kick access (400 kick_expirou), consent (403 sem_termo), cadence (429 while the
    /// interval since the last delivery runs), enough valid phrases (400 acervo_insuficiente), a
    /// live channel of another participant (else a skipped 200). The next valid phrase goes to the
    /// next such channel through Kick's chat; the extract and the receiving account both record it.
    /// </summary>
    public Ciclo Enviar(Conta c)
    {
        if (!TemAcesso(c))
        {
            var (codigo, frase) = SemAcesso(c);
            return new Ciclo(403, Erro(frase, codigo));
        }
        if (c.Emissora is null) return new Ciclo(403, Erro("Falta a conta que comenta.", "sem_emissora"));
        if (KickExpirou(c)) return new Ciclo(400, Erro(FraseDaKickExpirada, "kick_expirou"));
        if (!c.TermoDoEnvio) return new Ciclo(403, Erro("Falta o termo da automação.", "sem_termo"));

        var intervalo = Intervalo(c);
        if (c.UltimoEnvio is { } ultimo && (Agora - ultimo).TotalSeconds < intervalo)
        {
            var resta = Math.Ceiling(intervalo - (Agora - ultimo).TotalSeconds);
            return new Ciclo(429, Erro($"Aguardando a vez: faltam {resta} s.", "cadencia", resta), resta);
        }

        var validas = Validas(c);
        if (validas < ajustes.FrasesExigidas)
            return new Ciclo(400, Erro($"Seu acervo tem {validas} frases válidas; o envio pede {ajustes.FrasesExigidas}.", "acervo_insuficiente"));

        var canais = Participantes().Where(p => p != c && chat.AoVivo(p.Canal)
            && !string.Equals(p.Canal, c.Canal, StringComparison.OrdinalIgnoreCase)).ToList();
        if (canais.Count == 0)
        {
            Registrar(c, "", "pulado", "", "nenhum canal da rede ao vivo");
            return new Ciclo(200, new { ok = false, skipped = true, reason = "sem_canal_ao_vivo",
                message = "Nenhum canal da rede está ao vivo agora.", retryAfterSeconds = intervalo });
        }

        var alvo = canais[c.ProximoCanal++ % canais.Count];
        var index = Enumerable.Range(0, c.Frases.Count).Select(i => (c.ProximaFrase + i) % c.Frases.Count)
            .First(i => Valida(c.Frases[i]));
        c.ProximaFrase = index + 1;
        var texto = c.Frases[index];

        if (!chat.Entregar(alvo.Canal, c.Emissora, texto))
        {
            Registrar(c, alvo.Canal, "recusado", texto, "a Kick recusou a frase repetida");
            return new Ciclo(200, new { ok = false, reason = "mensagem_recusada", slug = alvo.Canal, index,
                message = $"A Kick recusou a frase repetida em #{alvo.Canal}.", retryAfterSeconds = intervalo });
        }

        c.UltimoEnvio = Agora;
        Registrar(c, alvo.Canal, "entregue", texto, "");
        alvo.Recebidos.Add(new Recebido(Proximo(), Agora.ToUnixTimeMilliseconds(), c.Emissora, texto, "rede"));
        return new Ciclo(200, new { ok = true, slug = alvo.Canal, index, message = texto, nextIntervalSeconds = intervalo });
    }

    private void Registrar(Conta c, string canal, string resultado, string texto, string motivo) =>
        c.Envios.Add(new EnvioFeito(Proximo(), Agora.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            canal, resultado, "", texto, motivo));

    public static object Erro(string frase, string? codigo = null, double? retryAfterSeconds = null) =>
        new { error = frase, code = codigo, retryAfterSeconds };

    // ---- escuta ----

    public double SegundosDeHoje(Conta c) => c.Blocos.Where(b => b.Dia == Hoje).Sum(b => b.Segundos);

    public DateTimeOffset InicioDoDia(DateOnly dia) => new(dia.ToDateTime(TimeOnly.MinValue), Fuso);

    public double SegundosAteAmanha => Math.Max(1, Math.Ceiling((InicioDoDia(Hoje.AddDays(1)) - Agora).TotalSeconds));

    public object Horas(Conta c)
    {
        var usadas = SegundosDeHoje(c) / 3600;
        var restantes = Math.Max(0, ajustes.TetoHorasDia - usadas);
        return new { usadas = Math.Round(usadas, 4), teto = ajustes.TetoHorasDia, restantes = Math.Round(restantes, 4),
            blocos = c.Blocos.Count(b => b.Dia == Hoje), voltaEm = restantes <= 0 ? "00:00" : "" };
    }

    public object? Aceite(Conta c) => c.TermoAceitoEm is { } em
        ? new { versao = c.TermoDaEscuta, aceitoEm = em.ToString("O"), origem = "app" } : null;

    public bool TermoAceito(Conta c) => c.TermoDaEscuta == VersaoDoTermo;
}
