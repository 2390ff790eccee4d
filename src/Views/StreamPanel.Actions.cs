/*
 * Handles the context menu, clicks and hover events of a stream panel's badge groups, chips and
 * messages; each handler reads its target from the sender's DataContext (BadgeGroup, StreamEvent
 * or StreamBlock) and ignores senders that are not a FrameworkElement carrying the expected type.
 * Group menus are rebuilt each time they open. Chip hovers replace the standard tooltip with the
 * ChipTip popup when read calls exist. Message hovers show or hide the tray buttons, with pinned
 * blocks and delete mode overriding the hover state.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Orchestratus.Core;
using Orchestratus.Core.Diff;
using Orchestratus.Core.Stream;
using Orchestratus.Core.Settings;

namespace Orchestratus.Views;

public partial class StreamPanel {

	private void GroupMenu_Opening(object sender, ContextMenuEventArgs e) {
		if (sender is not FrameworkElement { DataContext: BadgeGroup group, ContextMenu: { } menu }) { return; }
		// An editor group with a path edits that one file; any other group offers the paths its
		// read calls touched.
		var paths = group.IsEditor && group.HasPath ? (IReadOnlyList<string>)new[] { group.Path } : ReadPaths(group.Calls);
		if (menu.Items.OfType<MenuItem>().FirstOrDefault(entry => entry.Tag as string == "edit") is { } edit) {
			FillEditMenu(edit, paths);
		}
		var editOnly = group.IsEditor ? Visibility.Visible : Visibility.Collapsed;
		foreach (var entry in menu.Items.OfType<MenuItem>().Where(entry => entry.Tag as string == "edit-only")) {
			entry.Visibility = editOnly;
		}
		if (menu.Items.OfType<MenuItem>().FirstOrDefault(entry => entry.Tag as string == "wiki") is { } wiki) {
			// The wiki entry appears only for editor groups whose path WikiLink can map.
			wiki.Visibility = group.IsEditor && WikiLink.For(group.Path) != null ? Visibility.Visible : Visibility.Collapsed;
		}
		// Marking the event handled stops the menu from opening for a non-editor group with no
		// paths, since it would have nothing to act on; editor groups always open.
		if (!group.IsEditor && paths.Count == 0) { e.Handled = true; }
	}

	private void GroupOpenFile_Click(object sender, RoutedEventArgs e) {
		if (sender is FrameworkElement { DataContext: BadgeGroup group } && group.HasPath) {
			OpenInSystem(group.First);
		}
	}

	private void GroupAraxis_Click(object sender, RoutedEventArgs e) {
		if (sender is not FrameworkElement { DataContext: BadgeGroup group }) { return; }
		var request = DiffOf(group.First);
		if (request != null) { AraxisRequested?.Invoke(this, request); }
	}

	private void GroupWiki_Click(object sender, RoutedEventArgs e) {
		if (sender is FrameworkElement { DataContext: BadgeGroup group } && group.HasPath) {
			WikiLink.Open(group.Path);
		}
	}

	private void GroupCopyName_Click(object sender, RoutedEventArgs e) {
		if (sender is not FrameworkElement { DataContext: BadgeGroup group }) { return; }
		// Copies the bare file name, e.g. "C:\src\a.cs" gives "a.cs"; a blank result falls back to
		// the group name, and if that is blank too nothing is copied.
		var name = System.IO.Path.GetFileName(group.Path);
		if (string.IsNullOrWhiteSpace(name)) { name = group.Name; }
		if (string.IsNullOrWhiteSpace(name)) { return; }
		Clipboard.SetText(name);
	}

	private void Chip_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) {
		if (sender is not FrameworkElement element) { return; }
		var calls = ReadCallsOf(element.DataContext);
		// With no read calls the ordinary tooltip is re-enabled; otherwise it is disabled so it
		// does not show alongside ChipTip.
		if (calls.Count == 0) {
			ToolTipService.SetIsEnabled(element, true);
			return;
		}
		ToolTipService.SetIsEnabled(element, false);
		ChipTip.Open(element, calls);
	}

	private void Chip_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) {
		// Leaving the chip only calls ChipTip.AnchorLeft; the popup is closed through
		// CloseReadPopup instead.
		ChipTip.AnchorLeft();
	}

	private void CloseReadPopup() {
		ChipTip.Close();
	}

	/// <summary>
	/// Events for which ReadCallInfo.From returns null are skipped, and any other data type yields
	/// an empty list.
	/// </summary>
	private static List<ReadCall> ReadCallsOf(object? data) {
		var calls = new List<ReadCall>();
		switch (data) {
			case StreamEvent call:
				var one = ReadCallInfo.From(call);
				if (one != null) { calls.Add(one); }
				break;
			case BadgeGroup group:
				foreach (var entry in group.Calls) {
					var info = ReadCallInfo.From(entry);
					if (info != null) { calls.Add(info); }
				}
				break;
		}
		return calls;
	}

	private void Message_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => ShowMessageTray(sender, true);

	private void Message_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => ShowMessageTray(sender, false);

	private void Badges_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => ShowMessageTray(sender, true);

	private void Badges_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => ShowMessageTray(sender, false);

	private void ShowMessageTray(object sender, bool shown) {
		if (sender is not FrameworkElement frame) { return; }
		if (_deleteMode) { shown = false; }
		var pinned = frame.DataContext is StreamBlock block && block.IsPinned;
		foreach (var name in TrayButtons) {
			if (FindNamed<Button>(frame, name) is not { } button) { continue; }
			// Delete mode hides every button; otherwise a button stays when hovered, or when the
			// block is pinned and the button is not hover-only.
			var keep = !_deleteMode && (shown || (pinned && !HoverOnlyButtons.Contains(name)));
			// Opacity 0 keeps the layout space, and turning off hit testing stops invisible
			// buttons from taking clicks.
			button.Opacity = keep ? 1 : 0;
			button.IsHitTestVisible = keep;
		}
	}
}
