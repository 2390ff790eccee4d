/*
 * Holds the window layout preferences with their defaults, plus a nested stored shape whose
 * nullable shares let a reader tell an absent value from zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orchestratus.Core.Settings;

public sealed class LayoutData
{
    /// <summary>
    /// The cast avoids integer division, which would give 0. The value is two thirds, about 0.667.
    /// </summary>
    public const double DefaultWideShare = (double)8 / 12;
    public const double DefaultTallShare = 0.5;

    public bool Tall { get; set; }
    public double WideShare { get; set; } = DefaultWideShare;
    public double TallShare { get; set; } = DefaultTallShare;
    public bool ShowTime { get; set; } = true;
    public double SessionShare { get; set; }
    public bool ShowArchived { get; set; }
    public bool ShowFavoriteGroup { get; set; }
    public bool AutoExpand { get; set; }

    internal sealed class StoredLayout
    {
        public double? WideShare { get; set; }
        public double? TallShare { get; set; }
        public double WideStream { get; set; }
        public double WideEditor { get; set; }
        public double TallStream { get; set; }
        public double TallEditor { get; set; }
    }
}
