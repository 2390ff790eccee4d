using System.Windows;

namespace Orchestratus.Views;

/// <summary>Вопрос с ответом «да» или «нет»: Enter — да, Esc и крестик — нет.</summary>
public partial class ConfirmWindow : Window
{
    public ConfirmWindow(string question)
    {
        InitializeComponent();
        Question.Text = question;
    }

    public bool Confirmed { get; private set; }

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        DialogResult = true;
    }
}
