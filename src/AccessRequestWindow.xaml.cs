using System.Linq;
using System.Windows;

namespace PrileZo;

// -----------------------------------------------------------------------------
// Portão da entrada.
//
// Pessoa que NUNCA entrou no PrileZo clica em ENTRAR AO VIVO e preenche
// nome, sobrenome, telefone e quem indicou. Uma tela.
//
// Aprovado que ainda não mandou nada volta aqui para terminar de preencher o
// cadastro. O vencimento do plano NÃO muda.
// -----------------------------------------------------------------------------
public partial class AccessRequestWindow : Window
{
    // O que ela escreveu. Quem abriu a tela lê depois de fechar.
    public string FirstName => FirstNameBox.Text.Trim();
    public string LastName => LastNameBox.Text.Trim();
    public string PhoneNumber => PhoneBox.Text.Trim();
    public string ReferredBy => ReferredByBox.Text.Trim();

    /// <summary>
    /// Only the wording changes for approved users; the same fields and checks apply.
    /// </summary>
    public AccessRequestWindow(string verifiedKickNick, bool alreadyApproved)
    {
        InitializeComponent();

        // A null nick still shows a lone "@", so the label is never empty.
        KickNickText.Text = "@" + (verifiedKickNick ?? "").Trim();

        // Já aprovado: só falta o cadastro, então o texto diz isso em vez de
        // falar em pedir acesso.
        if (alreadyApproved)
        {
            Title = "Terminar o cadastro · Asgard Chat";
            HeadingText.Text = "TERMINAR O CADASTRO";
            IntroText.Text =
                "Falta preencher isso uma vez só. Você continua na rede e o " +
                "vencimento do seu plano não muda.";
        }

        FirstNameBox.Focus();
    }

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        // Nome e sobrenome em campos separados.
        //
        // Nada de "espaço ausente rejeita": pessoa escreve o nome em qualquer
        // formato. Aqui só impede o vazio, porque sem nome essa linha não serve
        // para nada.
        if (FirstName.Length < 2 || !FirstName.Any(char.IsLetter))
        {
            MostrarAviso("Escreve seu nome.");
            FirstNameBox.Focus();
            return;
        }

        if (LastName.Length < 2 || !LastName.Any(char.IsLetter))
        {
            MostrarAviso("Escreve seu sobrenome.");
            LastNameBox.Focus();
            return;
        }

        // Aceita com ou sem +55, com ou sem formatação; o que conta são os
        // dígitos.
        var somenteDigitos = new string(PhoneNumber.Where(char.IsDigit).ToArray());
        if (somenteDigitos.Length < 10 || somenteDigitos.Length > 15)
        {
            MostrarAviso("Escreve o telefone com DDD (10 a 15 números).");
            PhoneBox.Focus();
            return;
        }

        // Indicação é OBRIGATÓRIA e é texto livre.
        if (ReferredBy.Length < 2 || !ReferredBy.Any(char.IsLetterOrDigit))
        {
            MostrarAviso("Escreve quem te chamou (nome ou nick).");
            ReferredByBox.Focus();
            return;
        }

        // Closing through DialogResult is the only way the caller gets true, and only after every
        // check above passes.
        DialogResult = true;
    }

    private void MostrarAviso(string texto)
    {
        ValidationText.Text = texto;
        ValidationCard.Visibility = Visibility.Visible;
    }
}
