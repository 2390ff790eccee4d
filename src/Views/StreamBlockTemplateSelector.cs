using System.Windows;
using System.Windows.Controls;
using Orchestratus.Core.Stream;

namespace Orchestratus.Views;

/// <summary>
/// Выбирает шаблон блока потока: значки или обычное сообщение.
/// </summary>
public sealed class StreamBlockTemplateSelector : DataTemplateSelector
{
    public DataTemplate? Message { get; set; }
    public DataTemplate? Badges { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        => item is StreamBlock { IsBadges: true } ? Badges : Message;
}
