using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PrileZo;

/// <summary>
/// Instala o programa de verdade: copia para AppData, cria os atalhos e registra a
/// forma de desinstalar. Sem isso o TellaDex não existe para o PC — ele só
/// funciona rodando da pasta onde foi extraído.
/// </summary>
/// <remarks>
/// Por que isto mexe no registro do usuário: o Windows só lista no "Adicionar ou
/// remover programas" o que grava uma chave de desinstalação em HKCU. Sem ela o
/// usuário não tem nem como desinstalar — baixaria o zip de novo para conseguir
/// apagar o que baixou. Fica em HKCU de propósito: é por usuário e não pede administrador.
/// </remarks>
internal static class Instalacao
{
    private const string Nome = "TellaDex";
    private const string ChaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TellaDex";

    internal static string PastaDoAplicativo =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TellaDex");

    private static string DestinoDoExe => Path.Combine(PastaDoAplicativo, "TellaDex.exe");

    internal static bool JaInstalado()
    {
        string? processo = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processo))
        {
            // An unknown process path counts as installed, so nothing tries to copy from a
            // location it cannot see.
            return true;
        }

        // Both paths are normalised and compared case-insensitively, as Windows paths are.
        return string.Equals(Path.GetFullPath(processo), Path.GetFullPath(DestinoDoExe),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Instala, abre o programa instalado e devolve o comando.
    /// </summary>
    /// <remarks>
    /// Devolve false para o programa continuar de onde está.
    /// </remarks>
    internal static bool InstalarEReabrir()
    {
        try
        {
            string? origem = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(origem))
            {
                return false;
            }

            if (JaInstalado())
            {
                return false;
            }

            Directory.CreateDirectory(PastaDoAplicativo);

            // A running installed copy cannot be overwritten, so that copy is opened instead. True
            // tells the caller to stop this one.
            if (File.Exists(DestinoDoExe) && ArquivoEmUso(DestinoDoExe))
            {
                Process.Start(new ProcessStartInfo(DestinoDoExe) { UseShellExecute = true });
                return true;
            }

            // An installed version that is equal or newer is never downgraded. It is just opened.
            if (File.Exists(DestinoDoExe) && !EhMaisNovo(origem, DestinoDoExe))
            {
                Process.Start(new ProcessStartInfo(DestinoDoExe) { UseShellExecute = true });
                return true;
            }

            File.Copy(origem, DestinoDoExe, overwrite: true);

            // Baixado pelo navegador, o exe vem com uma marca que faz o Windows
            // perguntar de novo depois. Já está instalado — não tem por que perguntar.
            Tentar(() => File.Delete(DestinoDoExe + ":Zone.Identifier"));
            // Each step is wrapped on its own, so one failure does not skip the shortcuts or
            // registry steps after it.
            Tentar(() => CriarAtalho(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{Nome}.lnk")));
            Tentar(() =>
            {
                string pasta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Ixviren");
                Directory.CreateDirectory(pasta);
                CriarAtalho(Path.Combine(pasta, $"{Nome}.lnk"));
            });
            Tentar(RegistrarDesinstalacao);

            Process.Start(new ProcessStartInfo(DestinoDoExe) { UseShellExecute = true });
            return true;
        }
        catch
        {
            // Any failure before launching the installed copy returns false, so the program keeps
            // running from where it is.
            return false;
        }
    }

    private static void Tentar(Action passo)
    {
        try
        {
            passo();
        }
        catch
        {
            // Um atalho que não cria, ou um registro que não grava, não pode impedir
            // o programa de abrir — sem a chave o usuário ainda usa, só não aparece
            // em "Remover programas".
        }
    }

    /// <summary>Compara a versão de dentro do exe baixado com a do instalado.</summary>
    private static bool EhMaisNovo(string origem, string instalado)
    {
        try
        {
            string atual = FileVersionInfo.GetVersionInfo(origem).FileVersion ?? "";
            string existente = FileVersionInfo.GetVersionInfo(instalado).FileVersion ?? "";
            if (Version.TryParse(atual, out Version? versaoBaixada) && Version.TryParse(existente, out Version? versaoInstalada))
            {
                // Version compares numerically, so 1.10.0 is greater than 1.9.0, unlike a text
                // comparison.
                return versaoBaixada > versaoInstalada;
            }
        }
        catch
        {
        }

        // An unreadable or unparsable version counts as newer, so the copy goes ahead.
        return true;
    }

    private static bool ArquivoEmUso(string caminho)
    {
        try
        {
            // An exclusive open fails with IOException while any process holds the file. Other
            // exceptions propagate to the caller's catch.
            using (File.Open(caminho, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                return false;
            }
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Cria um atalho via WScript.Shell, sem escrever o formato .lnk à mão.
    /// </summary>
    /// <remarks>
    /// A alternativa era reproduzir a SHELL_LINK_HEADER byte a byte: dezenas de campos
    /// de 32 bits, e um único flag ligado errado faz o Windows rejeitar o atalho em
    /// silêncio. Pedir ao próprio Windows não tem esse risco e não é mais código a manter.
    /// </remarks>
    private static void CriarAtalho(string caminhoDoAtalho)
    {
        Type? wsh = Type.GetTypeFromProgID("WScript.Shell");
        if (wsh is null)
        {
            // Without WScript.Shell the shortcut is silently not created.
            return;
        }

        dynamic? shell = null;
        try
        {
            shell = Activator.CreateInstance(wsh);
            if (shell is null)
            {
                return;
            }

            dynamic atalho = shell.CreateShortcut(caminhoDoAtalho);
            atalho.TargetPath = DestinoDoExe;
            atalho.WorkingDirectory = PastaDoAplicativo;
            // ",0" selects the first icon embedded in the exe.
            atalho.IconLocation = $"{DestinoDoExe},0";
            atalho.Description = "Automação de mensagens para streamers da KICK";
            atalho.Save();
        }
        finally
        {
            if (shell is not null && System.Runtime.InteropServices.Marshal.IsComObject(shell))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }
        }
    }

    private static string VersaoAtual => System.Reflection.Assembly
        .GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Garante que a chave de desinstalação existe e está na versão certa.
    /// </summary>
    internal static void ConferirRegistro()
    {
        try
        {
            // Only the installed copy maintains the entry. A copy run from elsewhere leaves it
            // alone.
            if (!JaInstalado())
            {
                return;
            }

            using RegistryKey? chave = Registry.CurrentUser.OpenSubKey(ChaveDesinstalar);
            // A missing key yields null, which never matches, so the entry gets recreated.
            if (string.Equals(chave?.GetValue("DisplayVersion") as string, VersaoAtual, StringComparison.Ordinal))
            {
                return;
            }

            RegistrarDesinstalacao();
        }
        catch
        {
            // Não pode impedir o programa de abrir.
        }
    }

    private static void RegistrarDesinstalacao()
    {
        using RegistryKey? chave = Registry.CurrentUser.CreateSubKey(ChaveDesinstalar);
        if (chave is null)
        {
            return;
        }

        string versao = VersaoAtual;

        chave.SetValue("DisplayName", Nome);
        chave.SetValue("DisplayVersion", versao);
        chave.SetValue("Publisher", "Ixviren");
        chave.SetValue("DisplayIcon", DestinoDoExe);
        chave.SetValue("InstallLocation", PastaDoAplicativo);
        // NoModify and NoRepair leave only the uninstall action in the Programs list.
        chave.SetValue("NoModify", 1, RegistryValueKind.DWord);
        chave.SetValue("NoRepair", 1, RegistryValueKind.DWord);

        // O cmd enxerga o próprio arquivo enquanto apaga — nenhum processo consegue
        // se remover de dentro de si mesmo, por isso a pasta é removida por outro.
        string script = Path.Combine(PastaDoAplicativo, "desinstalar.cmd");
        // The collector lives in the temp folder, outside the folder it deletes.
        string coletor = Path.Combine(Path.GetTempPath(), "ixviren-limpar.cmd");
        string atalho = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{Nome}.lnk");

        // Order matters here. The script kills the running exe, waits two seconds for the file to
        // be released, and then removes the key and the shortcuts. It writes the collector last:
        // "^>nul" keeps the redirect inside the written line, and "%%~f0" lands as %~f0, so the
        // collector deletes itself. Changing to %TEMP% first keeps the working directory out of
        // the folder being removed.
        File.WriteAllText(script, string.Join("\r\n",
        [
            "@echo off",
            "echo Removendo o TellaDex...",
            "taskkill /IM TellaDex.exe /F >nul 2>&1",
            "timeout /t 2 /nobreak >nul",
            $"reg delete \"HKCU\\{ChaveDesinstalar}\" /f >nul 2>&1",
            $"del \"{atalho}\" >nul 2>&1",
            "del \"%USERPROFILE%\\Desktop\\TellaDex.lnk\" >nul 2>&1",
            "rmdir /s /q \"%APPDATA%\\Microsoft\\Windows\\Start Menu\\Programs\\Ixviren\" >nul 2>&1",
            // O script não pode apagar a própria pasta e o próprio arquivo ao mesmo
            // tempo: cada byte que o cmd ainda não leu vira erro na tela. Por isso ele
            // manda um coletor sair falando, e este já termina antes dele começar a apagar.
            $">  \"{coletor}\" echo @echo off",
            $">> \"{coletor}\" echo timeout /t 3 /nobreak ^>nul",
            $">> \"{coletor}\" echo rmdir /s /q \"{PastaDoAplicativo}\"",
            $">> \"{coletor}\" echo del \"%%~f0\"",
            "cd /d \"%TEMP%\"",
            $"start \"\" /min \"{coletor}\"",
            "exit",
        ]));

        // The path is quoted because the user profile path may contain spaces. It is set only
        // after the script exists.
        chave.SetValue("UninstallString", $"\"{script}\"");
    }

    /// <summary>
    /// Garante o atalho do menu Iniciar caso tenha sido apagado à mão.
    /// </summary>
    /// <remarks>
    /// Uma olhada só nos próprios caminhos — não é uma varredura, então não custa nada
    /// por inicialização e evita reescrever o atalho várias vezes por dia à toa.
    /// </remarks>
    internal static void ConferirAtalhos()
    {
        try
        {
            string atalho = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "Ixviren", $"{Nome}.lnk");

            // An existing shortcut is left untouched. Only the Start-menu one is checked, not the
            // desktop one.
            if (File.Exists(atalho))
            {
                return;
            }
            // The Ixviren folder may have been deleted along with the shortcut.
            Directory.CreateDirectory(Path.GetDirectoryName(atalho)!);
            CriarAtalho(atalho);
        }
        catch
        {
        }
    }
}
