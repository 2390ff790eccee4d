using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Orchestratus.Core.Loading;

// Тайминги замеренных участков загрузки — по строке JSON на замер в локальный файл,
// чтобы выбирать, что ускорять, по цифрам, а не вслепую.
public static class PerfLog
{
    private static readonly bool Enabled = true;
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Orchestratus", "perf.log");

    private static readonly object Gate = new();
    private static StreamWriter? _writer;

    public static void Write(string kind, double milliseconds, string detail = "")
    {
        if (!Enabled)
        {
            return;
        }
        try
        {
            var line = new
            {
                ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                machine = Environment.MachineName,
                os = Environment.OSVersion.VersionString,
                version = "0.0.219",
                kind,
                detail,
                // Неокруглённый `double` сериализуется до 17 значащих цифр, иногда в экспоненте;
                // в файл пишется округление до десятой доли мс.
                ms = Math.Round(milliseconds, 1),
            };
            // Property names of the anonymous object become the JSON keys exactly as written.
            string json = JsonSerializer.Serialize(line);
            // Loads report from the pump thread, so writes are serialized under Gate.
            lock (Gate)
            {
                // Opened on first use and kept open. If opening fails, _writer stays null and the
                // next Write tries again.
                _writer ??= Open();
                _writer.WriteLine(json);
            }
        }
        catch (Exception)
        {
            // Молчим и здесь: отладочная метка, сбой записи которой ломает сам замер,
            // стоит дороже любой диагностики.
        }
    }

    private static StreamWriter Open()
    {
        string? folder = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        // Appends without a BOM, so every line stays plain JSON. AutoFlush pushes each line out as
        // soon as it is written.
        return new StreamWriter(FilePath, append: true, new UTF8Encoding(false)) { AutoFlush = true };
    }
}
