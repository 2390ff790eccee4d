using System.Diagnostics;
using System.IO;

namespace Orchestratus.Core;

/// <summary>Вики-страница — markdown-файл на диске; открывается программой системы.</summary>
public static class WikiLink
{
    /// <summary>Путь страницы, или null, когда это не существующий .md-файл.</summary>
    public static string? For(string path) =>
        !string.IsNullOrWhiteSpace(path) && path.Trim().EndsWith(".md", StringComparison.OrdinalIgnoreCase) && File.Exists(path.Trim())
            ? Path.GetFullPath(path.Trim())
            : null;

    public static bool Open(string path)
    {
        var page = For(path);
        if (page == null) return false;
        try
        {
            Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
