/*
 * Shows a tool-call permission request and sends "allow" or "deny" through the given callback; the
 * window closes only once that send completes.
 */
using System.Windows;

namespace Orchestratus.Views;

/// <summary>Запрос моста: разрешить ли вызов инструмента. Ответ уходит в мост сессии.</summary>
public partial class ApprovalWindow : Window
{
    private readonly Func<string, Task> _answer;

    public ApprovalWindow(string tool, string text, Func<string, Task> answer)
    {
        InitializeComponent();
        _answer = answer;
        Tool.Text = tool;
        Question.Text = text;
    }

    private void Allow_Click(object sender, RoutedEventArgs e) => _ = AnswerAsync("allow");

    private void Deny_Click(object sender, RoutedEventArgs e) => _ = AnswerAsync("deny");

    private async Task AnswerAsync(string answer)
    {
        // Disabled while sending so a second click can't answer twice; on failure the error shows
        // and the window is enabled again for another try.
        IsEnabled = false;
        try
        {
            await _answer(answer);
            Close();
        }
        catch (Exception error)
        {
            Error.Text = "Ответ не отправлен: " + error.Message;
            Error.Visibility = Visibility.Visible;
            IsEnabled = true;
        }
    }
}
