/*
 * Builds the tools bar with one borderless, 27-pixel-wide button per ToolStore row, each showing
 * the row's icon and tagged with its id. Every button is wired to ToolPolicy_Click and stored in
 * _toolButtons by id for later repainting. The "mcp" row gets an arrow cursor, a muted glyph and
 * an explanatory tooltip.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Orchestratus.Core.Settings;

namespace Orchestratus.Views;

public partial class StreamPanel {

	private void BuildToolsBar() {
		foreach (var row in ToolStore.Rows) {
			var glyph = new TextBlock {
				Text = row.Icon, FontSize = 15,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			// The theme's text until RestoreToolBar paints the row's policy.
			glyph.SetResourceReference(TextBlock.ForegroundProperty, "Text.Primary");
			// Tag carries the row id that the shared click handler reads.
			var button = new Button {
				Content = glyph, Tag = row.Id,
				Margin = new Thickness(0, 0, 5, 0), Padding = new Thickness(0),
				MinWidth = 0, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
				Cursor = System.Windows.Input.Cursors.Hand
			};
			// The template replaces the default chrome with a transparent rounded Border that
			// centres the glyph.
			var face = new FrameworkElementFactory(typeof(Border));
			face.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
			face.SetValue(Border.BackgroundProperty, Brushes.Transparent);
			face.SetValue(FrameworkElement.WidthProperty, 27.0);
			face.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
			face.SetValue(Border.PaddingProperty, new Thickness(0, 2, 0, 2));
			var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
			presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
			presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
			face.AppendChild(presenter);
			button.Template = new ControlTemplate(typeof(Button)) { VisualTree = face };
			button.Click += ToolPolicy_Click;
			// The mcp button keeps its click handler; only its look and tooltip differ.
			if (row.Id == "mcp") {
				button.Cursor = System.Windows.Input.Cursors.Arrow;
				glyph.Foreground = (Brush)FindResource("TextMuted");
				button.ToolTip = "MCP: управление не сделано - в SDK нет маски для политик, задаётся в настройках серверов";
			}
			// The indexer overwrites an earlier button with the same id, though both stay in the
			// bar.
			_toolButtons[row.Id] = button;
			ToolsItems.Children.Add(button);
		}
	}
}
