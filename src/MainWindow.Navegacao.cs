/*
 * Builds parts of the main window: a themed list of presence entries, a loader that fetches the
 * server's message rules and clamps them into fixed ranges, and a click handler that routes
 * navigation buttons to the dashboard, admin or history views. The click handler checks for an
 * overdue subscription before anything else and shows the subscription block instead. Admin-only
 * destinations send non-admins to the dashboard. The policy loader calls
 * UpdateMessageComposerState on success and in both catch blocks, so the composer is refreshed
 * even when loading fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;
using PrileZo.Models;
using PrileZo.Services;
using WpfApp = System.Windows.Application;
using HttpClient = System.Net.Http.HttpClient;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;

namespace PrileZo
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>Monta a lista de canais com a paleta do tema.</summary>
        private ListBox BuildPresenceList(IEnumerable<AppPresenceUser> users)
        {
            // A new ListBox is created on each call, with every brush taken from a theme key
            // through Pincel.
            ListBox listBox = new ListBox
            {
                Background = Pincel("Bg2"),
                Foreground = Pincel("Ink"),
                BorderBrush = Pincel("Line2"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 10, 0, 0)
            };

            // Each user becomes one DockPanel row, with the version on the right and the display
            // text filling the rest.
            foreach (AppPresenceUser item in users)
            {
                DockPanel row = new DockPanel { Margin = new Thickness(8, 7, 8, 7) };
                // Versão do cliente à direita, em Mono; âmbar quando não informada.
                TextBlock versao = new TextBlock
                {
                    Text = item.VersaoTexto,
                    FontFamily = (FontFamily)FindResource("Mono"),
                    FontSize = (double)FindResource("TamanhoNota"),
                    Foreground = Pincel(string.IsNullOrWhiteSpace(item.VersaoCliente) ? "Ambar" : "Ink4"),
                    Margin = new Thickness(12, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The dock must be set before the version block is added. The text block added
                // last then fills the remaining width, because DockPanel fills with its last child
                // by default.
                DockPanel.SetDock(versao, Dock.Right);
                row.Children.Add(versao);
                row.Children.Add(new TextBlock
                {
                    Text = item.DisplayText,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Pincel("Ink")
                });
                listBox.Items.Add(row);
            }

            // Empty input gets a placeholder line, so the list never shows blank and its item
            // count becomes 1.
            if (listBox.Items.Count == 0)
            {
                listBox.Items.Add(new TextBlock
                {
                    Text = "Nenhum canal nesta situação.",
                    Margin = new Thickness(8),
                    Foreground = Pincel("Ink2")
                });
            }

            return listBox;
        }

        /// <summary>Carrega as regras de mensagens do servidor e as mantém dentro dos limites aceitos.</summary>
        private async Task LoadClientPolicyAsync()
        {
            try
            {
                ClientPolicy policy = await _server.ClientPolicyAsync();
                // Min is kept in 1..500 and Max in Min..5000, so Max is never below Min. For
                // example, a min of 0 and a max of 9000 become 1 and 5000.
                policy.MinMessageLength = Math.Clamp(policy.MinMessageLength, 1, 500);
                policy.MaxMessageLength = Math.Clamp(policy.MaxMessageLength, policy.MinMessageLength, 5000);
                policy.RequiredAutomationMessages = Math.Clamp(policy.RequiredAutomationMessages, 1, 100);
                // The saved-message limit is raised to at least the required count and capped at
                // 100. Because the required count is at most 100, the range is valid: required 20
                // and saved 5 become 20.
                policy.MaxSavedMessages = Math.Clamp(Math.Max(policy.MaxSavedMessages, policy.RequiredAutomationMessages), policy.RequiredAutomationMessages, 100);
                policy.Carregada = true;
                // The field is replaced only after every value has been clamped. On failure the
                // previous policy stays in place.
                _clientPolicy = policy;

                if (MessagesTipText != null)
                {
                    MessagesTipText.Text = $"Cada frase tem entre {MinMessageLength} e {MaxMessageLength} caracteres.";
                }

                if (AdminMessagesCountText != null)
                {
                    // The counter reads the admin list's current item count and uses 0 when the
                    // list is null.
                    int count = AdminUserMessagesList?.Items.Count ?? 0;
                    AdminMessagesCountText.Text = $"{count}/{RequiredAutomationMessageCount}";
                }

                UpdateMessageComposerState();
            }
            catch (LimiteException limite)
            {
                // On a rate-limit error AguardarLimite handles the wait and the stored policy is
                // left unchanged.
                AguardarLimite(limite);
                UpdateMessageComposerState();
            }
            catch (Exception ex)
            {
                // Other failures are only logged with their message. The composer still refreshes
                // with whatever policy was already stored.
                Log("Regras da HOST: " + ex.Message);
                UpdateMessageComposerState();
            }
        }

        /// <summary>Troca a área visível conforme o botão de navegação clicado.</summary>
        private async void NavButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            // The destination comes from Tag, then from the Content text, and falls back to
            // "Dashboard".
            string destino = button.Tag?.ToString() ?? button.Content?.ToString() ?? "Dashboard";

            // This runs before SetActiveNavigation, so an overdue user keeps the current highlight
            // and the history flag is cleared.
            if (_currentUser?.SubscriptionOverdue ?? false)
            {
                _historyViewActive = false;
                ShowSubscriptionBlock();
                return;
            }

            SetActiveNavigation(destino);
            _historyViewActive = string.Equals(destino, "History", StringComparison.OrdinalIgnoreCase);

            switch (destino)
            {
                case "Dashboard":
                    ShowDashboard();
                    // Stats are loaded only when a user exists and has app access. A null user
                    // just sees the dashboard.
                    if (_currentUser?.HasAppAccess ?? false)
                    {
                        await LoadDashboardStatsAsync();
                    }
                    Log("NAVEGAÇÃO → Dashboard");
                    break;

                case "Users":
                    if (!IsAdmin())
                    {
                        ShowDashboard();
                        break;
                    }
                    SetActiveNavigation("Users");
                    ShowSingleCard(UsersCard);
                    UsersAdminTab.IsSelected = true;
                    // Pending entries are awaited before the user list, so the two loads run one
                    // after the other.
                    await LoadPendingAsync();
                    await LoadUsersAsync();
                    Log("NAVEGAÇÃO → Usuários / ADM");
                    break;

                case "AdminMessages":
                    if (!IsAdmin())
                    {
                        ShowDashboard();
                        break;
                    }
                    SetActiveNavigation("AdminMessages");
                    ShowSingleCard(AdminMessagesCard);
                    await LoadAdminMessagesAsync();
                    Log("NAVEGAÇÃO → Mensagens dos usuários / ADM");
                    break;

                case "History":
                    SetActiveNavigation("History");
                    // Admins see the log card. Everyone else gets their own sent messages from
                    // MostrarMeusEnviosAsync.
                    if (IsAdmin())
                    {
                        ShowSingleCard(ChatCard);
                        Log("NAVEGAÇÃO → Histórico / Log");
                        break;
                    }
                    await MostrarMeusEnviosAsync();
                    break;

                // Any other destination, matched by exact case, falls back to the dashboard.
                default:
                    ShowDashboard();
                    break;
            }
        }

        /// <summary>Estado completo exibido na tela.</summary>
        private sealed record EstadoNaTela(EstadoDaTela Estado, string Faixa, string Frase, string Titulo, string Cor, bool Vazado, AcaoDoSlot Acao, bool SlotLigado, string Direita = "");
        /// <summary>Estado completo da prévia da escuta.</summary>
        private sealed record EscutaNaFaixa(EstadoDaEscuta Estado, string Faixa, string Frase, string Cor, bool Vazado, AcaoDaEscuta Acao, bool SlotLigado, string Direita = "");
    }
}
