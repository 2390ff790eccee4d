/*
 * Keeps the session's pins in _pins, saves them to the pin store under the session id, and mirrors
 * them onto blocks, the pin bar chips and the marks. A pin comes from a whole block or from a text
 * selection, whose range is kept only if it fits the text. Clicking a chip finds the hosting
 * block, rebuilds the full list if that block is not shown, scrolls to it and reselects the pinned
 * range. Selection buttons float over FloatLayer and their state lives in the _selectionPin fields
 * until pinned or hidden. Scroll offset is captured before changes that reflow the list and
 * restored afterwards.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Orchestratus.Core.Diff;
using Orchestratus.Core.Stream;
using Orchestratus.Core.Settings;

namespace Orchestratus.Views;

public partial class StreamPanel {

	/// <summary>
	/// Shows the non-hover-only tray buttons while the mouse is over the block or it is pinned;
	/// nothing happens when the item has no generated container.
	/// </summary>
	private void ShowTrayFor(StreamBlock block) {
		var container = StreamList.ItemContainerGenerator.ContainerFromItem(block);
		if (container == null) { return; }
		var overMessage = container is FrameworkElement over && over.IsMouseOver;
		var keep = overMessage || block.IsPinned;
		foreach (var name in TrayButtons) {
			if (HoverOnlyButtons.Contains(name)) { continue; }
			if (FindNamed<Button>(container, name) is not { } button) { continue; }
			button.Opacity = keep ? 1 : 0;
			button.IsHitTestVisible = keep;
		}
	}

	private void PinBlock_Click(object sender, RoutedEventArgs args) {
		if (sender is not FrameworkElement { DataContext: StreamBlock block }) { return; }
		// Handled keeps the click from bubbling to the message beneath the button.
		args.Handled = true;
		if (block.IsPinned) {
			Unpin(block.Key);
		} else {
			// Start and length of 0 produce an empty exact text, so the whole block is pinned
			// without a range.
			PinBlock(block, block.Key, block.FullText, 0, 0);
		}
	}

	/// <summary>
	/// Shows the copied glyph for 1.2 seconds; if the clipboard throws, the glyphs are left alone.
	/// </summary>
	private async void SelectionCopy_Click(object sender, RoutedEventArgs args) {
		var text = _selectionPinText;
		if (string.IsNullOrEmpty(text)) { return; }
		try {
			Clipboard.SetText(text);
		} catch {
			return;
		}
		SelectionCopyGlyph.Visibility = Visibility.Collapsed;
		SelectionCopiedGlyph.Visibility = Visibility.Visible;
		await Task.Delay(1200);
		SelectionCopyGlyph.Visibility = Visibility.Visible;
		SelectionCopiedGlyph.Visibility = Visibility.Collapsed;
	}

	private void SelectionPin_Click(object sender, RoutedEventArgs args) {
		var block = _selectionPinBlock;
		if (block == null || _selectionPinLength <= 0) { return; }
		// A selection outside any part has an empty key and pins under the block's own key.
		var key = _selectionPinKey.Length > 0 ? _selectionPinKey : block.Key;
		var text = TextOfKey(block, key);
		var start = _selectionPinStart;
		var length = _selectionPinLength;
		// The offset is read before hiding and clearing the selection, which can reflow the list;
		// a shift above half a pixel is undone.
		var offset = _viewer?.VerticalOffset ?? 0;
		HideSelectionPin();
		ClearMessageSelection(block);
		PinBlock(block, key, text, start, length);
		if (_viewer != null && Math.Abs(_viewer.VerticalOffset - offset) > 0.5) {
			_scrollTarget = offset;
			_viewer.ScrollToVerticalOffset(offset);
		}
	}

	/// <summary>
	/// Returns the matching part's text, else the message text, else an empty string.
	/// </summary>
	private static string TextOfKey(StreamBlock block, string key) {
		foreach (var part in block.Parts) {
			if (string.Equals(part.Key, key, StringComparison.Ordinal)) { return part.Text; }
		}
		return block.Message?.Text ?? "";
	}

	private void PinBlock(StreamBlock block, string key, string text, int start, int length) {
		var offset = _viewer?.VerticalOffset ?? 0;
		// The range is kept only if it lies within text; e.g. length 10, start 8, length 3 ends at
		// 11, so exact is empty and the pin covers the whole block.
		var exact = length > 0 && start >= 0 && start + length <= text.Length ? text.Substring(start, length) : "";
		var pin = new StreamPin {
			Key = key, IsUser = block.Message?.IsUser ?? false, Preview = PreviewOf(block, text, exact),
			Start = exact.Length > 0 ? start : 0, Length = exact.Length, Text = exact,
			CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
		};
		// At most one pin per key: pinning again replaces the old pin in its list position.
		var index = _pins.FindIndex(item => item.Key == key);
		if (index >= 0) { _pins[index] = pin; } else { _pins.Add(pin); }
		SavePins();
		block.Pin = pin;
		ShowTrayFor(block);
		RefreshPinBar();
		PaintMarks();
		if (_viewer != null && Math.Abs(_viewer.VerticalOffset - offset) > 0.5) {
			_scrollTarget = offset;
			_viewer.ScrollToVerticalOffset(offset);
		}
	}

	private void Unpin(string key) {
		// Returns early when nothing had this key.
		if (_pins.RemoveAll(pin => pin.Key == key) == 0) { return; }
		// Read before RefreshPinBar, which clears _onlyPinned once no pins remain, so the list is
		// still reapplied to drop the filter.
		var refilter = _onlyPinned;
		SavePins();
		foreach (var block in _blocks) {
			if (block.Pin?.Key == key) { block.Pin = null; ShowTrayFor(block); }
		}
		// The matching block in _all also loses its pin, including one that is not in the shown
		// list.
		var hidden = _all.FirstOrDefault(item => item.Key == key);
		if (hidden != null) { hidden.Pin = null; }
		RefreshPinBar();
		PaintMarks();
		if (hidden != null) { ShowTrayFor(hidden); }
		if (refilter && _snapshot != null) { Apply(_snapshot, true); }
	}

	private void SavePins() {
		// Without a session id pins live only in memory.
		if (_sessionId == null) { return; }
		_pinStore.Set(_sessionId, _pins);
	}

	/// <summary>
	/// Every block gets its matching pin, or null when none has its key.
	/// </summary>
	private void SyncPins(IReadOnlyList<StreamBlock> blocks) {
		foreach (var block in blocks) {
			block.Pin = _pins.FirstOrDefault(pin => pin.Key == block.Key);
		}
	}

	private static string PreviewOf(StreamBlock block, string text, string selected) {
		// Prefers the selection, then the text, then the badge names; whitespace runs collapse to
		// one space and the result is cut to 160 characters plus an ellipsis.
		var source = selected.Length > 0 ? selected : text.Length > 0 ? text : string.Join(", ", block.Badges.Select(badge => badge.BadgeName));
		var flat = Spaces.Replace(source, " ").Trim();
		return flat.Length <= 160 ? flat : flat.Substring(0, 160) + "…";
	}

	private void RefreshPinBar() {
		_pinChips.Clear();
		foreach (var pin in _pins) {
			// Chip tips are cut to 60 characters, and a blank preview gets the fixed fallback
			// label.
			var tip = pin.Preview.Length > 60 ? pin.Preview.Substring(0, 60) + "…" : pin.Preview;
			_pinChips.Add(new PinChipItem(pin, string.IsNullOrWhiteSpace(tip) ? "закреп" : tip));
		}
		var show = _pins.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		// Showing or hiding the bar changes the viewport height, so the distance from the bottom
		// is taken before and restored after layout.
		if (PinsBar.Visibility != show) {
			var gap = BottomGap();
			PinsBar.Visibility = show;
			KeepBottom(gap);
		}
		// The pinned-only filter is switched off once the last pin is gone, since it would hide
		// everything.
		if (_pins.Count == 0 && _onlyPinned) {
			_onlyPinned = false;
			PinsFilter.IsChecked = false;
		}
	}

	private double BottomGap() => _viewer != null ? _viewer.ScrollableHeight - _viewer.VerticalOffset : 0;

	private void KeepBottom(double gap) {
		if (_viewer == null) { return; }
		// Loaded priority runs after layout, when ScrollableHeight reflects the bar; e.g. gap 0
		// with ScrollableHeight growing from 1000 to 1030 scrolls to 1030, staying at the bottom.
		Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() => {
			if (_viewer == null) { return; }
			StopScroll();
			_scrollTarget = Math.Max(0, _viewer.ScrollableHeight - gap);
			_viewer.ScrollToVerticalOffset(_scrollTarget);
			UpdateJumpButton();
		}));
	}

	private void PinChip_Click(object sender, RoutedEventArgs args) {
		if (sender is not FrameworkElement { DataContext: PinChipItem chip }) { return; }
		var pin = chip.Pin;
		var host = PinHost(pin.Key);
		if (host == null) { return; }
		EnsureBuilt(host);
		StreamList.ScrollIntoView(host);
		// Layout is forced so the host's container and text boxes exist before BoxOf looks for
		// them.
		StreamList.UpdateLayout();
		if (!pin.HasText) { return; }
		var box = BoxOf(host, pin.Key);
		if (box == null || box.Text.Length == 0) { return; }
		// Clamps the saved range to the current text; e.g. length 50, start 60, length 10 gives
		// start 49 and length 1.
		var start = Math.Clamp(pin.Start, 0, box.Text.Length - 1);
		var length = Math.Clamp(pin.Length, 0, box.Text.Length - start);
		if (length <= 0) { return; }
		SelectText(box, start, length);
		ScrollSelectionIntoView(box, start);
	}

	/// <summary>
	/// Looks for a shown block by its key or a part's key; failing that, a hidden block from _all
	/// is redirected to the shown badges block of the same turn, or returned itself.
	/// </summary>
	private StreamBlock? PinHost(string key) {
		foreach (var shown in _blocks) {
			if (string.Equals(shown.Key, key, StringComparison.Ordinal)) { return shown; }
			if (shown.Parts.Any(part => string.Equals(part.Key, key, StringComparison.Ordinal))) { return shown; }
		}
		var hidden = _all.FirstOrDefault(block => string.Equals(block.Key, key, StringComparison.Ordinal));
		if (hidden == null) { return null; }
		var turnKey = TurnKeyOf(hidden);
		return turnKey.Length == 0
			? hidden
			: _blocks.FirstOrDefault(shown => shown.IsBadges && string.Equals(shown.TurnKey, turnKey, StringComparison.Ordinal)) ?? hidden;
	}

	private TextBox? BoxOf(StreamBlock block, string key) {
		var container = StreamList.ItemContainerGenerator.ContainerFromItem(block);
		if (container == null) { return null; }
		// A block without parts has one text box; for parts, the box of the part with this key is
		// used, with index 0 when no key matches.
		if (!block.IsParts) { return FindChild<TextBox>(container); }
		var parts = FindNamed<ItemsControl>(container, "PartsItems");
		if (parts == null) { return null; }
		var index = 0;
		for (var item = 0; item < block.Parts.Count; item++) {
			if (!string.Equals(block.Parts[item].Key, key, StringComparison.Ordinal)) { continue; }
			index = item;
			break;
		}
		var part = parts.ItemContainerGenerator.ContainerFromIndex(index);
		return part == null ? null : FindChild<TextBox>(part);
	}

	private void EnsureBuilt(StreamBlock block) {
		if (_blocks.Contains(block)) { return; }
		// Bumping the generation cancels a pending idle fill before the full list replaces the
		// shown blocks.
		_fillGeneration++;
		_blocks.Clear();
		foreach (var shown in DisplayBlocks()) { _blocks.Add(Prepare(shown)); }
		// The full list also ends a pending idle fill, which the bump above cancels.
		SetScrollBar(true);
		ShowLoading(false);
		StreamList.UpdateLayout();
		UpdateJumpButton();
	}

	private void PinChipClose_Click(object sender, RoutedEventArgs args) {
		if (sender is not FrameworkElement { DataContext: PinChipItem chip }) { return; }
		args.Handled = true;
		Unpin(chip.Pin.Key);
	}

	private void PinsFilter_Changed(object sender, RoutedEventArgs args) {
		var value = PinsFilter.IsChecked == true;
		if (value == _onlyPinned) { return; }
		_onlyPinned = value;
		// Reapplies the last snapshot so the list matches the new filter.
		if (_snapshot != null) { Apply(_snapshot, true); }
		PaintMarks();
	}

	private void OnlyUser_Click(object sender, RoutedEventArgs args) {
		var value = OnlyUserToggle.IsChecked == true;
		if (value == _onlyUser) { return; }
		_onlyUser = value;
		_signature = "";
		if (_snapshot != null) { Apply(_snapshot, true); }
		PaintMarks();
	}

	private void ShowSelectionPin(TextBox box, StreamBlock block, string key) {
		// An empty selection at index 0 gives -1 and shows nothing.
		var last = box.SelectionStart + box.SelectionLength - 1;
		if (last < 0) { return; }
		var rect = box.GetRectFromCharacterIndex(last, true);
		if (rect.IsEmpty) { return; }
		var point = box.TranslatePoint(new Point(rect.Right, rect.Top), FloatLayer);
		// Keeps the three 22-pixel buttons, 66 pixels in all, inside FloatLayer; e.g. X 500 in a
		// 540-wide layer gives 508, clamped to 474.
		var left = Math.Clamp(point.X + 8, 0, Math.Max(0, FloatLayer.ActualWidth - 66));
		var top = Math.Clamp(point.Y + rect.Height + 2, 0, Math.Max(0, FloatLayer.ActualHeight - 22));
		_selectionPinBlock = block;
		_selectionPinKey = key;
		_selectionPinStart = box.SelectionStart;
		_selectionPinLength = box.SelectionLength;
		_selectionPinText = box.SelectedText;
		Canvas.SetLeft(SelectionPin, left);
		Canvas.SetTop(SelectionPin, top);
		Canvas.SetLeft(SelectionCopy, left + 22);
		Canvas.SetTop(SelectionCopy, top);
		Canvas.SetLeft(SelectionQuote, left + 44);
		Canvas.SetTop(SelectionQuote, top);
		SelectionPin.Visibility = Visibility.Visible;
		SelectionCopy.Visibility = Visibility.Visible;
		SelectionQuote.Visibility = Visibility.Visible;
	}

	private void HideSelectionPin() {
		SelectionPin.Visibility = Visibility.Collapsed;
		SelectionCopy.Visibility = Visibility.Collapsed;
		SelectionQuote.Visibility = Visibility.Collapsed;
		_selectionPinBlock = null;
		_selectionPinKey = "";
		_selectionPinStart = 0;
		_selectionPinLength = 0;
		_selectionPinText = "";
	}

	private void SelectText(TextBox box, int start, int length) {
		// The flag is raised only for the programmatic Select and reset in finally even if Select
		// throws.
		_suppressSelectionPin = true;
		try {
			box.Select(start, length);
		} finally {
			_suppressSelectionPin = false;
		}
	}

	private void ClearMessageSelection(StreamBlock block) {
		var container = StreamList.ItemContainerGenerator.ContainerFromItem(block);
		if (container == null) { return; }
		// _restoring is set only while selections are cleared and reset in finally.
		_restoring = true;
		try {
			foreach (var box in TextBoxesOf(container)) {
				box.Select(0, 0);
			}
		} finally {
			_restoring = false;
		}
	}

	private static List<TextBox> TextBoxesOf(DependencyObject parent) {
		var boxes = new List<TextBox>();
		void Collect(DependencyObject node) {
			for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++) {
				var child = VisualTreeHelper.GetChild(node, index);
				// Collection stops at each TextBox and does not descend into it.
				if (child is TextBox box) { boxes.Add(box); } else { Collect(child); }
			}
		}
		Collect(parent);
		return boxes;
	}
}
