using System;
using System.Threading;
using System.Windows;

namespace PrileZo;

// -----------------------------------------------------------------------------
// Só pode rodar UMA vez.
//
// Um segundo clique no atalho não abre outra janela: avisa a que já está
// aberta e ela vem para a frente.
// -----------------------------------------------------------------------------
public partial class App : Application
{
    /// <summary>
    /// The "Local\" prefix makes both names per session, so another Windows session can run its own
    /// copy.
    /// </summary>
    private const string NomeDaInstancia = @"Local\AsgardChat";
    private const string NomeDoAviso = @"Local\AsgardChat.Mostrar";

    /// <summary>
    /// Kept in static fields so the mutex and the listener live as long as the process.
    /// </summary>
    private static Mutex? _instancia;
    private static EventWaitHandle? _aviso;
    private static RegisteredWaitHandle? _escuta;

    private void Application_Startup(object sender, StartupEventArgs e)
    {
        // The instance is claimed before installing, so a launch during install exits instead of
        // installing a second time.
        if (!ReivindicarInstancia())
        {
            // Já tem uma rodando e ela foi avisada. Esta vai embora.
            Shutdown();
            return;
        }

        if (!Instalacao.JaInstalado() && Instalacao.InstalarEReabrir())
        {
            Shutdown();
            return;
        }

        Instalacao.ConferirAtalhos();
        Instalacao.ConferirRegistro();

        var janela = new MainWindow();
        MainWindow = janela;
        janela.Show();
    }

    // -----------------------------------------------------------------------------
    // Um só.
    //
    // O Mutex diz se já tem alguém de pé. O EventWaitHandle existe para a
    // segunda avisar a primeira, que chama no dispatcher e coloca a janela que
    // já está aberta na frente.
    // -----------------------------------------------------------------------------
    private bool ReivindicarInstancia()
    {
        try
        {
            _instancia = new Mutex(initiallyOwned: true, NomeDaInstancia, out var primeiraVez);
            if (primeiraVez)
            {
                _aviso = new EventWaitHandle(false, EventResetMode.AutoReset, NomeDoAviso);
                // The callback runs on a thread-pool thread, so the window work goes through the
                // Dispatcher. With executeOnlyOnce false, every later launch brings the window
                // forward again, not just the first.
                _escuta = ThreadPool.RegisterWaitForSingleObject(
                    _aviso,
                    (_, _) => Dispatcher.BeginInvoke(new Action(TrazerParaFrente)),
                    null,
                    Timeout.Infinite,
                    executeOnlyOnce: false);
                return true;
            }

            // Já tem uma ali. Se ela não estiver ouvindo por algum motivo, o
            // aviso só não chega.
            if (EventWaitHandle.TryOpenExisting(NomeDoAviso, out var aviso))
            {
                using (aviso) { aviso.Set(); }
            }
            return false;
        }
        catch
        {
            // Se o SO não deixar criar o mutex, abre mesmo assim.
            return true;
        }
    }

    private void TrazerParaFrente()
    {
        if (MainWindow is not { } janela)
        {
            return;
        }

        if (janela.WindowState == WindowState.Minimized)
        {
            janela.WindowState = WindowState.Normal;
        }

        // Show() also brings back a window that was hidden instead of minimized.
        janela.Show();
        // Toggling Topmost lifts the window above others for the Activate call without leaving it
        // pinned on top.
        janela.Topmost = true;
        janela.Activate();
        janela.Topmost = false;
    }
}
