/*
 * Stores two sound choices, a general one and one for approvals, each either a name from Options
 * or a path to an existing file, in a JSON file. The constructor reads the file and runs both
 * values through Normalize, and Set or SetApproval normalize, update the property and save both
 * values together. Playing sends a file through winmm MCI under one shared alias and maps the
 * other names to system sounds; None matches no case and plays nothing. The static PlayCurrent
 * methods build a new instance, so they use whatever is on disk at that moment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Orchestratus.Core.Settings;

/// <summary>Файл %LOCALAPPDATA%\Orchestratus\sound.json: <c>{ "sound": "…", "approval": "…" }</c>.</summary>
public sealed class SoundStore
{
    /// <summary>
    /// Normalize keeps it like any other option, but PlayValue has no case for it, so it is silent.
    /// </summary>
    public const string None = "нет";

    public static IReadOnlyList<string> Options { get; } =
    [
        None, "сигнал", "звон", "уведомление", "вопрос",
    ];

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string _path;

    public SoundStore()
    {
        var file = Environment.GetEnvironmentVariable("ORCHESTRATUS_SOUND_FILE");
        _path = string.IsNullOrWhiteSpace(file)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Orchestratus", "sound.json")
            : file.Trim();
        var loaded = Read();
        // A missing, unreadable or blank field gets the default; Normalize maps an unknown name
        // that is not an existing file to "звон", for the approval sound too.
        Value = Normalize(string.IsNullOrWhiteSpace(loaded?.Sound) ? "звон" : loaded.Sound);
        Approval = Normalize(string.IsNullOrWhiteSpace(loaded?.Approval) ? "вопрос" : loaded.Approval);
    }

    public string Value { get; private set; } = "звон";
    public string Approval { get; private set; } = "вопрос";
    /// <summary>
    /// A name from Options is never treated as a file, even when a file of that name exists in the
    /// working directory.
    /// </summary>
    public static bool IsFile(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && !Options.Contains(value.Trim(), StringComparer.CurrentCultureIgnoreCase)
        && File.Exists(value.Trim());

    public bool Set(string name)
    {
        Value = Normalize(name);
        // The property changes even if the save fails; the return value only reports the write.
        return Save();
    }

    public bool SetApproval(string name)
    {
        Approval = Normalize(name);
        return Save();
    }

    public void Play() => PlayValue(Value);
    public void PlayApproval() => PlayValue(Approval);
    private static void PlayValue(string value)
    {
        if (IsFile(value)) { PlayFile(value); return; }
        switch (value)
        {
            case "сигнал": SystemSounds.Beep.Play(); break;
            case "звон": SystemSounds.Asterisk.Play(); break;
            case "уведомление": SystemSounds.Exclamation.Play(); break;
            case "вопрос": SystemSounds.Question.Play(); break;
        }
    }

    private static void PlayFile(string path)
    {
        try
        {
            // Closing the alias first frees it for the open below and stops a sound that is still
            // playing.
            mciSendString("close " + Alias, null, 0, IntPtr.Zero);
            // Example: "a.wav" opens as waveaudio and "a.mp3" as mpegvideo; if that open fails the
            // other type is tried, and if both fail the method returns with no sound.
            var type = Path.GetExtension(path).Equals(".wav", StringComparison.OrdinalIgnoreCase)
                ? "waveaudio" : "mpegvideo";
            if (mciSendString($"open \"{path}\" type {type} alias {Alias}", null, 0, IntPtr.Zero) != 0)
            {
                var other = type == "waveaudio" ? "mpegvideo" : "waveaudio";
                if (mciSendString($"open \"{path}\" type {other} alias {Alias}", null, 0, IntPtr.Zero) != 0) return;
            }

            mciSendString("play " + Alias + " from 0", null, 0, IntPtr.Zero);
        }
        catch
        {
        }
    }

    public static void PlayCurrent() => new SoundStore().Play();
    public static void PlayApprovalCurrent() => new SoundStore().PlayApproval();

    private static string Normalize(string name)
    {
        var value = (name ?? "").Trim();
        foreach (var option in Options)
            if (string.Equals(option, value, StringComparison.CurrentCultureIgnoreCase)) return option;
        return File.Exists(value) ? value : "звон";
    }

    private StoreFile? Read()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            return JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(_path, System.Text.Encoding.UTF8), Json);
        }
        catch { return null; }
    }

    private bool Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(new StoreFile { Sound = Value, Approval = Approval }, Json), new UTF8Encoding(false));
            File.Move(temp, _path, true);
            return true;
        }
        catch { return false; }
    }

    private sealed class StoreFile
    {
        public string? Sound { get; set; }
        public string? Approval { get; set; }
        public int Version { get; set; } = 1;
    }
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, System.Text.StringBuilder? buffer, int bufferSize, IntPtr callback);
    private const string Alias = "orchestratus_sound";
}
