using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrileZo.Data;

/// <summary>O que só faz sentido lembrar junto: token, servidor e a conta daquele token.</summary>
public sealed class SessaoGuardada
{
    public string Token { get; set; } = "";
    public string ServerUrl { get; set; } = "";

    /// <summary>Usuária dona do token. Uma sessão anterior ao campo chega 0: sem conta para comparar, não é ela.</summary>
    public long KickUserId { get; set; }

    public DateTimeOffset SalvoEm { get; set; }
}

/// <summary>O token no disco, cifrado para a conta de Windows e para este programa.</summary>
/// <remarks>
/// Fica em arquivo próprio, não em appconfig.json: o token não vira arquivo para copiar ou commitar, e nenhuma tela o
/// mostra. O escopo é o da conta atual (CurrentUser), não o da máquina: outra pessoa no mesmo PC não o lê, e trocar de
/// usuária de Windows não faz um token de uma cair na outra. A entropia amarra ao nome do programa e da versão da guarda.
/// </remarks>
internal static class SessaoStore
{
    internal static readonly string Caminho = Path.Combine(Instalacao.PastaDoAplicativo, "sessao.bin");
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("TellaDex.sessao.v1");

    /// <summary>Grava. Falhar é tolerável: a usuária entra de novo na próxima vez.</summary>
    internal static bool Gravar(SessaoGuardada sessao)
    {
        try
        {
            // A session without a token or a server is never written, which matches what Carregar
            // rejects.
            if (string.IsNullOrWhiteSpace(sessao.Token) || string.IsNullOrWhiteSpace(sessao.ServerUrl))
                return false;
            Directory.CreateDirectory(Instalacao.PastaDoAplicativo);
            var aberto = JsonSerializer.SerializeToUtf8Bytes(sessao);
            // With CurrentUser scope and fixed entropy, Unprotect only succeeds for the same
            // Windows account with the same entropy bytes.
            var protegido = ProtectedData.Protect(aberto, Entropia, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then moving it over the old one means an interrupted
            // write leaves the previous session file whole, not truncated.
            var temp = Caminho + ".tmp";
            File.WriteAllBytes(temp, protegido);
            File.Move(temp, Caminho, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    internal static SessaoGuardada? Carregar()
    {
        try
        {
            if (!File.Exists(Caminho)) return null;
            // Unprotect throws for another account, changed entropy or corrupted bytes. The catch
            // turns that into null, so the user signs in again.
            var aberto = ProtectedData.Unprotect(File.ReadAllBytes(Caminho), Entropia, DataProtectionScope.CurrentUser);
            var sessao = JsonSerializer.Deserialize<SessaoGuardada>(aberto);
            if (sessao == null || string.IsNullOrWhiteSpace(sessao.Token) || string.IsNullOrWhiteSpace(sessao.ServerUrl))
                return null;
            return sessao;
        }
        catch { return null; }
    }

    internal static void Apagar()
    {
        // Deleting a missing file does not throw. Any other failure is ignored too.
        try { File.Delete(Caminho); } catch { }
    }

    /// <summary>Um token do servidor X não serve no Y. Compara sem o que varia à toa: caixa e barra final.</summary>
    internal static bool MesmoServidor(SessaoGuardada sessao, string? baseUrl) =>
        string.Equals(Normalizar(sessao.ServerUrl), Normalizar(baseUrl), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only surrounding whitespace and trailing slashes are removed, and case is handled by the
    /// comparison. Any other difference in scheme, port or path still counts.
    /// </summary>
    private static string Normalizar(string? url) => (url ?? "").Trim().TrimEnd('/');
}
