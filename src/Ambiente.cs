/*
 * Compile-time constants that fix this build as production rather than homologation, with an empty
 * suffix: display name, default server, application and configuration folder names, executable
 * name and the uninstall registry key.
 */
namespace PrileZo;

/// <summary>Autoria deste executável: produção ou homologação.</summary>
internal static class Ambiente
{
    internal const bool EhHomologacao = false;
    internal const string Sufixo = "";
    internal const string Nome = "TellaDex";
    internal const string ServidorPadrao = "https://chat.telladex.com";
    internal const string PastaDoAplicativo = "TellaDex";
    internal const string PastaDaConfiguracao = "PrileZoV3";
    internal const string ArquivoDoExe = "TellaDex.exe";
    internal const string ChaveDeDesinstalacao =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TellaDex";
}
