namespace PrileZo.Services;

/// <summary>
/// The window's own voice: turns the central's codes and texts into the phrases the screen shows.
/// A known code wins over the text; a text that instructs passes as it came (trimmed); a blank or
/// catch-all text gives "", and each caller picks its own fallback.
/// </summary>
public static class VozDaCasa
{
    /// <summary>Codes are compared exactly, as the central sends them.</summary>
    private static readonly Dictionary<string, string> FrasesPorCodigo = new(StringComparer.Ordinal)
    {
        ["acervo_insuficiente"] = "Seu acervo não tem frases prontas que cheguem para este envio.",
        ["kick_expirou"] = "Conta de envio precisa autenticar de novo.",
        ["sem_emissora"] = "Falta a conta que comenta.",
    };

    /// <summary>
    /// Reception ("quem recebe") phrases. {canal} becomes @canal, or "o seu canal" when the central
    /// did not name it.
    /// </summary>
    private static readonly Dictionary<string, string> FrasesDaRecepcao = new(StringComparer.Ordinal)
    {
        ["sem_emissora"] = "Falta a conta que comenta.",
        ["sem_canal"] = "Confirma qual é o seu canal na Kick. Clica em CONECTAR KICK.",
        ["canal_nao_encontrado"] = "A Kick não encontrou {canal}. Clica em CONECTAR KICK e confirma o seu canal.",
        ["sem_conferencia"] = "Ainda não deu pra conferir {canal} na Kick. Confiro de novo sozinho.",
        ["em_carencia"] = "Sua assinatura venceu. Renova pra não sair da rede.",
        ["vencendo"] = "Seu plano está perto de vencer. Manda o comprovante pro ADM e segue normal.",
    };

    /// <summary>Why a send cycle was skipped, short enough for the countdown line.</summary>
    private static readonly Dictionary<string, string> MotivosCurtos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["mensagem_recusada"] = "a central recusou uma frase",
    };

    /// <summary>Diagnostic stages, written to follow "parou porque".</summary>
    private static readonly Dictionary<string, string> Etapas = new(StringComparer.Ordinal)
    {
        ["access"] = "a conta ainda não tem acesso liberado",
        ["sender_account"] = "falta a conta que comenta",
        ["token"] = "a Kick não aceitou a chave da conta de envio",
        ["scope"] = "a conta de envio não deu todas as permissões",
    };

    /// <summary>
    /// The phrase for an error or stop from the central. A known code wins. With no code at all, the
    /// old texts are recognised by their words, as ServerApi does for the send result: "obrigatorias"
    /// with "validas" is the phrase store, "kick" with "expirou" is the sender's Kick access.
    /// </summary>
    public static string FrasePorTexto(string? texto, string? codigo)
    {
        var c = (codigo ?? "").Trim();
        if (FrasesPorCodigo.TryGetValue(c, out var porCodigo)) return porCodigo;

        var t = Instrui(texto);
        if (c.Length == 0 && Contem(t, "obrigatorias") && Contem(t, "validas")) return FrasesPorCodigo["acervo_insuficiente"];
        if (c.Length == 0 && Contem(t, "kick") && Contem(t, "expirou")) return FrasesPorCodigo["kick_expirou"];
        return t;
    }

    /// <summary>The reception line: a known code's phrase, else the central's own phrase, else "".</summary>
    public static string Frase(string? codigo, string? frase, string? canal)
    {
        if (!FrasesDaRecepcao.TryGetValue((codigo ?? "").Trim(), out var molde))
            return Instrui(frase);
        var nome = (canal ?? "").Trim().Trim('/');
        return molde.Replace("{canal}", nome.Length > 0 ? "@" + nome : "o seu canal");
    }

    /// <summary>
    /// A known reason's short phrase; else the server text's first sentence without its closing
    /// mark, starting lowercase unless it opens with an acronym ("KICK"); else "".
    /// </summary>
    public static string Curto(string? reason, string? message)
    {
        if (MotivosCurtos.TryGetValue((reason ?? "").Trim(), out var curto)) return curto;

        var m = Instrui(message);
        for (var i = 0; i < m.Length; i++)
        {
            // Só fecha frase a pontuação seguida de espaço ou do fim: "2.5" não corta.
            if (m[i] is '.' or '!' or '?' && (i == m.Length - 1 || m[i + 1] == ' '))
            {
                m = m[..i].TrimEnd();
                break;
            }
        }
        if (m.Length > 1 && char.IsUpper(m[0]) && char.IsLower(m[1]))
            m = char.ToLowerInvariant(m[0]) + m[1..];
        return m;
    }

    /// <summary>The stage where the diagnostic stopped; an unknown one is named as it came.</summary>
    public static string Etapa(string? etapa)
    {
        var e = (etapa ?? "").Trim();
        if (e.Length == 0) return "a central não disse em que etapa";
        return Etapas.TryGetValue(e, out var frase) ? frase : $"a etapa \"{e}\" não passou";
    }

    /// <summary>Blank and the catch-all phrase say nothing to the person, so they become "".</summary>
    private static string Instrui(string? texto) => (ErrosDoServidor.FraseQueInstrui(texto) ?? "").Trim();

    private static bool Contem(string texto, string trecho) =>
        texto.Contains(trecho, StringComparison.OrdinalIgnoreCase);
}
