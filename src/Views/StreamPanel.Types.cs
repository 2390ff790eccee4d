/*
 * Supporting members for the stream panel: a case-insensitive search that appends every
 * non-overlapping match of a query to the panel's _hits list, small records for hits and pin
 * chips, and a file tab whose item raises change notifications so bound tab headers update. A tree
 * walk climbs from any WPF element through both visual and content parents.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Orchestratus.Core.Settings;
using Clipboard = System.Windows.Clipboard;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace Orchestratus.Views;

public partial class StreamPanel : UserControl
{
    private static readonly string[] TrayButtons = ["CopyButton", "QuoteButton", "PinButton", "BadgePinButton", "BadgesLess", "BadgesMore"];
    private static readonly string[] HoverOnlyButtons = ["CopyButton", "QuoteButton", "BadgesLess", "BadgesMore"];
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    private void CollectHits(string key, string text, string query)
    {
        // Null or empty text adds no hits.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        // The search resumes past the whole match, so matches never overlap: "aa" in "aaaa" gives
        // hits at 0 and 2. Max(1, ...) keeps the search moving forward.
        int step = Math.Max(1, query.Length);
        int index = text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
        while (index >= 0)
        {
            _hits.Add(new SearchHit(key, index, query.Length));
            index = text.IndexOf(query, index + step, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    private sealed record SearchHit(string Key, int Start, int Length);
    private sealed record PinChipItem(StreamPin Pin, string Short)
    {
        public string Preview => Pin.Preview;
    }

    /// <summary>
    /// Pairs a path with its tab header item; Editor stays null until one is assigned.
    /// </summary>
    private sealed class FileTab(string path)
    {
        public string Path { get; } = path;
        public FileTabItem Item { get; } = new(path);
        public FileEditor? Editor { get; set; }
    }

    private sealed class FileTabItem(string path) : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly string _name = System.IO.Path.GetFileName(path);
        private bool _changed;
        private bool _active;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string Path { get; } = path;
        /// <summary>
        /// A changed file shows a trailing marker, for example "a.txt" becomes "a.txt *".
        /// </summary>
        public string Title => _changed ? _name + " *" : _name;
        public bool IsActive => _active;

        public void SetActive(bool active)
        {
            // Returning early when the value is unchanged means no notification is raised for
            // repeated calls.
            if (_active == active)
            {
                return;
            }
            _active = active;
            PropertyChanged?.Invoke(this, new(nameof(IsActive)));
        }

        public void SetChanged(bool changed)
        {
            if (_changed == changed)
            {
                return;
            }
            _changed = changed;
            // Title is the property raised here because it is derived from _changed.
            PropertyChanged?.Invoke(this, new(nameof(Title)));
        }
    }

    /// <summary>
    /// Yields the source first, then each parent until none is left. ContentElement nodes are not
    /// Visuals, so their parent comes from ContentOperations, or from the logical Parent of a
    /// FrameworkContentElement.
    /// </summary>
    private static IEnumerable<System.Windows.DependencyObject> SelfAndAncestors(System.Windows.DependencyObject? source)
    {
        while (source != null)
        {
            yield return source;
            source = source is System.Windows.ContentElement element
                ? System.Windows.ContentOperations.GetParent(element) ?? (element as System.Windows.FrameworkContentElement)?.Parent
                : System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
    }
}
