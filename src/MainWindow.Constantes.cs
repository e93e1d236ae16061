/*
 * Fixed values shared by the partial MainWindow class: session time limits, a diagnostic time
 * window, the log file location and the pt-BR culture used for on-screen formatting.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;

namespace PrileZo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private static readonly TimeSpan TetoDaSessao = TimeSpan.FromDays(30);
    /// <summary>
    /// Three days before the 30-day limit above, so a warning comes before the session expires.
    /// </summary>
    private static readonly TimeSpan AvisoDeSessaoVencendo = TimeSpan.FromDays(27);
    private static readonly TimeSpan JanelaDoDiagnostico = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Built under the current user's local application data folder.
    /// </summary>
    private static readonly string CaminhoDoLog = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AsgardChat", "asgard-chat.log");
    private static readonly CultureInfo CulturaDaTela = CultureInfo.GetCultureInfo("pt-BR");
}
