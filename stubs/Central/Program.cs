// -----------------------------------------------------------------------------
// Stand-in da central: uma réplica pequena e funcional do servidor com que o app
// fala (ServerApi e EnvioDeAudio), em memória, para rodar e testar o app sem a
// central de verdade. Tudo some quando o processo fecha.
//
// Começa com: dotnet run --project stubs/Central -- --urls http://127.0.0.1:5080
// (sem --urls, escuta em http://127.0.0.1:5080; só aceita endereços de loopback).
//
// Ajustes (linha de comando `--Central:Dono=nick`, ou variável de ambiente
// `Central__Dono=nick`); lidos a cada uso, então mudar app.Configuration em
// processo vale na hora:
//   Central:Dono               nick da Kick que vira dono; sem ele, a primeira conta
//   Central:ForaDoAr           canais fora do ar, separados por vírgula (padrão: todos ao vivo)
//   Central:KickExpirada       contas de envio cujo acesso à Kick expirou, separadas por vírgula
//                              (padrão: nenhuma); vincular outra conta de envio religa o envio
//   Central:ChavePix           chave Pix que a loja mostra (padrão: vazia)
//   Central:Plano              nome do plano (padrão: mensal)
//   Central:DiasDoPlano        dias que aprovar e renovar somam (padrão: 30)
//   Central:Preco              preço do plano em texto (padrão: R$ 50,00)
//   Central:DiasDeCarencia     dias depois do vencimento antes de sair da rede (padrão: 3)
//   Central:CadenciaSegundos   espera mínima entre dois envios de uma conta (padrão: 60)
//   Central:FrasesExigidas     frases válidas que o envio exige (padrão: 5)
//   Central:FrasesMaximas      frases que o acervo guarda (padrão: 30)
//   Central:LetrasMinimas      tamanho mínimo de uma frase (padrão: 5)
//   Central:LetrasMaximas      tamanho máximo de uma frase (padrão: 200)
//   Central:TetoHorasDia       horas de escuta por dia e conta (padrão: 3)
//   Central:TetoDeBytes        maior bloco de áudio aceito (padrão: 2097152)
//   Central:HeimdallLigado     false desliga as sugestões (padrão: true)
//   Central:ClientId           client id publicado para o login (padrão: central-local)
//   Central:RedirectUri        redirect URI publicado (padrão: http://localhost:5050/callback)
//   Central:Atualizacao:Versao       versão anunciada em /api/update/latest
//   Central:Atualizacao:Arquivo      arquivo servido em /download (tamanho e sha256 reais)
//   Central:Atualizacao:Obrigatoria  true marca a atualização como obrigatória
// Porta e endereço: `--urls` (padrão do ASP.NET Core).
// -----------------------------------------------------------------------------
using System.Text.Json.Serialization;

namespace PrileZo.Central;

public static class Servidor
{
    public const string EnderecoPadrao = "http://127.0.0.1:5080";

    public static async Task Main(string[] args)
    {
        var app = Construir(args, null, null);
        if (app.Urls.Count == 0 && string.IsNullOrWhiteSpace(app.Configuration["urls"]))
            app.Urls.Add(EnderecoPadrao);
        SoLoopback(app.Urls.Count > 0 ? app.Urls : (app.Configuration["urls"] ?? "").Split(';'));
        await app.RunAsync();
    }

    /// <summary>
    /// Builds and starts the central in-process on <paramref name="url"/> (port 0 picks a free
    /// port). The bound address is in the returned app's <c>Urls</c> (the server's
    /// IServerAddressesFeature, already holding the real port). <paramref name="ajustes"/> take
    /// the same keys as the command line ("Central:Dono" …); <paramref name="relogio"/> drives
    /// every date and wait (cadence, due dates, today's listening). Stop it with StopAsync or
    /// DisposeAsync.
    /// </summary>
    public static async Task<WebApplication> IniciarAsync(string url = "http://127.0.0.1:0",
        IDictionary<string, string?>? ajustes = null, TimeProvider? relogio = null)
    {
        SoLoopback(new[] { url });
        var app = Construir(Array.Empty<string>(), ajustes, relogio);
        app.Urls.Clear();
        app.Urls.Add(url);
        await app.StartAsync();
        return app;
    }

    private static WebApplication Construir(string[] args, IDictionary<string, string?>? ajustes, TimeProvider? relogio)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args });
        if (ajustes is not null)
            builder.Configuration.AddInMemoryCollection(ajustes);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });
        builder.Services.AddSingleton(relogio ?? TimeProvider.System);
        builder.Services.AddSingleton<Ajustes>();
        builder.Services.AddSingleton<LoginDaKick>();
        builder.Services.AddSingleton<ChatDaKick>();
        builder.Services.AddSingleton<Estado>();

        var app = builder.Build();
        Rotas.Mapear(app);
        return app;
    }

    // Nada de expor a central fora da máquina.
    private static void SoLoopback(IEnumerable<string> urls)
    {
        foreach (var u in urls.Where(u => !string.IsNullOrWhiteSpace(u)))
        {
            var host = new Uri(u.Replace("://*", "://x").Replace("://+", "://x")).Host;
            if (host != "localhost" && !(System.Net.IPAddress.TryParse(host, out var ip) && System.Net.IPAddress.IsLoopback(ip)))
                throw new InvalidOperationException($"A central só escuta em loopback (127.0.0.1); recusei {u}.");
        }
    }
}

/// <summary>
/// The settings, read from configuration on each use with the defaults listed in Program.cs.
/// </summary>
public sealed class Ajustes(IConfiguration config)
{
    private string Texto(string chave, string padrao) =>
        config["Central:" + chave] is { } v && v.Trim().Length > 0 ? v.Trim() : padrao;

    private int Numero(string chave, int padrao, int minimo) =>
        int.TryParse(config["Central:" + chave], out var n) ? Math.Max(minimo, n) : padrao;

    public string Dono => Texto("Dono", "");
    public string ChavePix => Texto("ChavePix", "");
    public string Plano => Texto("Plano", "mensal");
    public int DiasDoPlano => Numero("DiasDoPlano", 30, 1);
    public string Preco => Texto("Preco", "R$ 50,00");
    public int DiasDeCarencia => Numero("DiasDeCarencia", 3, 0);
    public int CadenciaSegundos => Numero("CadenciaSegundos", 60, 1);
    public int FrasesExigidas => Numero("FrasesExigidas", 5, 1);
    public int FrasesMaximas => Math.Max(FrasesExigidas, Numero("FrasesMaximas", 30, 1));
    public int LetrasMinimas => Numero("LetrasMinimas", 5, 1);
    public int LetrasMaximas => Math.Max(LetrasMinimas, Numero("LetrasMaximas", 200, 1));
    public double TetoHorasDia => double.TryParse(config["Central:TetoHorasDia"], System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var h) && h >= 0 ? h : 3;
    public int TetoDeBytes => Numero("TetoDeBytes", 2_097_152, 44);
    public bool HeimdallLigado => !string.Equals(Texto("HeimdallLigado", "true"), "false", StringComparison.OrdinalIgnoreCase);
    public string ClientId => Texto("ClientId", "central-local");
    public string RedirectUri => Texto("RedirectUri", "http://localhost:5050/callback");
    public string VersaoDaAtualizacao => Texto("Atualizacao:Versao", "");
    public string ArquivoDaAtualizacao => Texto("Atualizacao:Arquivo", "");
    public bool AtualizacaoObrigatoria => string.Equals(Texto("Atualizacao:Obrigatoria", ""), "true", StringComparison.OrdinalIgnoreCase);

    public IReadOnlySet<string> ForaDoAr => Texto("ForaDoAr", "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(c => c.Trim('/').ToLowerInvariant()).ToHashSet();

    public IReadOnlySet<string> KickExpirada => Texto("KickExpirada", "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(n => n.TrimStart('@').ToLowerInvariant()).ToHashSet();
}
