namespace Orchestratus.Core.Settings;

/// <summary>Раскладка окна, файл layout.json.</summary>
public static class LayoutStore
{
    private static string FilePath => JsonFile.PathOf("ORCHESTRATUS_LAYOUT_FILE", "layout.json");

    public static LayoutData Load()
    {
        var layout = JsonFile.Read<LayoutData>(FilePath) ?? new LayoutData();
        // The same file is read a second time in its stored shape, to pick up fields older files
        // used.
        var stored = JsonFile.Read<LayoutData.StoredLayout>(FilePath);
        if (stored == null) return layout;
        // Older files kept the stream and editor sizes instead of a share.
        layout.WideShare = stored.WideShare ?? Share(stored.WideStream, stored.WideEditor, LayoutData.DefaultWideShare);
        layout.TallShare = stored.TallShare ?? Share(stored.TallStream, stored.TallEditor, LayoutData.DefaultTallShare);
        return layout;
    }

    public static void Save(LayoutData layout) => JsonFile.Write(FilePath, layout);

    /// <summary>
    /// Stream 600 and editor 400 give 0.6. Either size at or below zero gives the default.
    /// </summary>
    private static double Share(double stream, double editor, double fallback) =>
        stream > 0 && editor > 0 ? stream / (stream + editor) : fallback;
}
