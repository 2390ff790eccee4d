/*
 * Shows the stored settings when the window opens and saves each change as soon as its control
 * reports it. Most sections write a hint under themselves, and a failed write turns that hint red
 * with a note that the choice lasts only in this window. Loading follows one pattern: a guard flag
 * is raised while controls are filled, so their change handlers do not save or play the value just
 * loaded. Both sound choices go through one SoundStore instance, while the other sections use
 * static stores. Hint colours are set as resource references, so they follow a theme switch.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Orchestratus.Core.Settings;

namespace Orchestratus.Views;

/// <summary>
/// Настройки приложения: звуки, режим отправки, правила, соединение с сервером и тема.
/// Каждый выбор сохраняется сразу.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// One instance serves both the turn-end sound and the approval sound; its Value and Approval
    /// are what the two combo boxes show.
    /// </summary>
    private readonly SoundStore _sound;
    /// <summary>
    /// Shared by ShowSound and ShowApproval: while true, both SelectionChanged handlers return
    /// early, so filling a list neither saves nor plays.
    /// </summary>
    private bool _loadingSound;
    private bool _loadingSendMode;
    private bool _loadingTheme;

    /// <param name="remoteLocked">Соединение уже поднято — поля только для чтения.</param>
    public SettingsWindow(bool remoteLocked = false)
    {
        _sound = new SoundStore();
        InitializeComponent();
        // Окно не выше рабочей области экрана.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 80);
        Title = "Orchestratus — настройки";
        // Named controls exist only after InitializeComponent, so every Show call must follow it.
        ShowRulesName(InstructionStore.LoadName());
        ShowServerFolder(InstructionStore.LoadFolder());
        RulesNoticeBox.IsChecked = InstructionStore.LoadRulesNotice();
        ShowSound();
        ShowApproval();
        ShowSendMode();
        ShowTheme();
        var (url, allow, token) = RemoteStore.Load();
        RemoteAddressBox.Text = url;
        RemoteAllowBox.Text = allow;
        RemoteTokenBox.Text = token;
        // A disabled box cannot take focus or edits, so Remote_Changed has nothing to save while
        // the connection is up.
        RemoteAddressBox.IsEnabled = !remoteLocked;
        RemoteAllowBox.IsEnabled = !remoteLocked;
        RemoteTokenBox.IsEnabled = !remoteLocked;
        if (remoteLocked)
        {
            RemoteHint.Text = "Соединение поднято: настройки соединения меняются после отключения.";
            RemoteHint.SetResourceReference(TextBlock.ForegroundProperty, "Warn");
        }
    }

    /// <summary>Поля соединения пишутся на потере фокуса.</summary>
    private void Remote_Changed(object sender, RoutedEventArgs e) =>
        RemoteStore.Save(RemoteAddressBox.Text, RemoteAllowBox.Text, RemoteTokenBox.Text);

    private void ShowSound()
    {
        _loadingSound = true;
        try
        {
            // The fixed options come first. A custom file path is added only when it is the
            // current value, so SelectedItem has an entry to match. For example, a value of
            // C:\a.wav gives the options plus that path.
            var items = new List<string>(SoundStore.Options);
            if (SoundStore.IsFile(_sound.Value)) items.Add(_sound.Value);
            SoundBox.ItemsSource = items;
            SoundBox.SelectedItem = _sound.Value;
        }
        finally
        {
            _loadingSound = false;
        }
        // Set after the guard is lowered; writing the hint has no side effects.
        ShowSoundHint(SoundStatusText(), "TextMuted");
    }

    private string SoundStatusText()
    {
        // A file path is tested first; any other value except None is a named option, and None
        // means off.
        if (SoundStore.IsFile(_sound.Value))
            return $"Звук окончания хода: файл {Path.GetFileName(_sound.Value)}.";
        if (_sound.Value != SoundStore.None)
            return $"Звук окончания хода: {_sound.Value}.";
        return "Звук выключен.";
    }

    /// <summary>Выбор звука сохраняется сразу и проигрывается.</summary>
    private void SoundBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSound) return;
        var selected = SoundBox.SelectedItem as string;
        if (selected is null) return;
        // Set returns false when the write fails. The hint says so, and the sound still plays so
        // the user hears the choice.
        if (!_sound.Set(selected))
            ShowSoundHint("Звук не записался: выбор останется только в этом окне.", "Bad");
        else
            ShowSoundHint(SoundStatusText(), "TextMuted");
        _sound.Play();
    }

    private void ChooseSound_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Звук окончания хода",
            Filter = "Звуки (*.wav;*.mp3;*.wma)|*.wav;*.mp3;*.wma|Все файлы (*.*)|*.*",
            CheckFileExists = true
        };
        // Cancel or close gives false or null, and nothing changes.
        if (dialog.ShowDialog(this) != true) return;

        var saved = _sound.Set(dialog.FileName);
        // Rebuilding the list makes the new file an entry and selects it under the guard, so it is
        // not saved twice. Because this resets the hint, the failure note has to come after it.
        ShowSound();
        if (!saved)
            ShowSoundHint("Звук не записался: выбор останется только в этом окне.", "Bad");
        _sound.Play();
    }

    private void ShowSoundHint(string text, string brush)
    {
        SoundHint.Text = text;
        SoundHint.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    private string ApprovalStatusText()
    {
        if (SoundStore.IsFile(_sound.Approval))
            return $"Звук окна подтверждения: файл {Path.GetFileName(_sound.Approval)}.";
        if (_sound.Approval != SoundStore.None)
            return $"Звук окна подтверждения: {_sound.Approval}.";
        return "Звук выключен.";
    }

    /// <summary>
    /// Mirrors ShowSound for the approval sound and reuses the same guard flag.
    /// </summary>
    private void ShowApproval()
    {
        _loadingSound = true;
        try
        {
            var items = new List<string>(SoundStore.Options);
            if (SoundStore.IsFile(_sound.Approval)) items.Add(_sound.Approval);
            ApprovalBox.ItemsSource = items;
            ApprovalBox.SelectedItem = _sound.Approval;
        }
        finally
        {
            _loadingSound = false;
        }
        ShowApprovalHint(ApprovalStatusText(), "TextMuted");
    }

    private void ApprovalBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSound) return;
        var selected = ApprovalBox.SelectedItem as string;
        if (selected is null) return;
        if (!_sound.SetApproval(selected))
            ShowApprovalHint("Звук не записался: выбор останется только в этом окне.", "Bad");
        else
            ShowApprovalHint(ApprovalStatusText(), "TextMuted");
        _sound.PlayApproval();
    }

    private void ChooseApproval_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Звук окна подтверждения",
            Filter = "Звуки (*.wav;*.mp3;*.wma)|*.wav;*.mp3;*.wma|Все файлы (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;

        // Saved first, then the list is rebuilt, then the failure hint is written, in the same
        // order as ChooseSound_Click.
        var saved = _sound.SetApproval(dialog.FileName);
        ShowApproval();
        if (!saved)
            ShowApprovalHint("Звук не записался: выбор останется только в этом окне.", "Bad");
        _sound.PlayApproval();
    }

    private void ShowApprovalHint(string text, string brush)
    {
        ApprovalHint.Text = text;
        ApprovalHint.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    private void ShowSendMode()
    {
        var mode = SendModeStore.Load();
        // Checking a radio button raises its change event; the guard keeps that from saving the
        // value just loaded.
        _loadingSendMode = true;
        try
        {
            QueueMode.IsChecked = mode == SendMode.Queue;
            AbortMode.IsChecked = mode == SendMode.Abort;
            SteerMode.IsChecked = mode == SendMode.Steer;
        }
        finally
        {
            _loadingSendMode = false;
        }
        ShowSendModeHint(SendModeText(mode), "TextMuted");
    }

    /// <summary>
    /// The default arm covers Steer.
    /// </summary>
    private static string SendModeText(SendMode mode) => mode switch
    {
        SendMode.Queue => "Выбрано: сообщение ждёт в очереди и идёт после текущего хода.",
        SendMode.Abort => "Выбрано: сообщение прерывает ход целиком и начинает новый.",
        _ => "Выбрано: сообщение прерывает мысли и ответ и вклинивается между инструментами."
    };

    /// <summary>Выбор кнопки сохраняется сразу.</summary>
    private void SendMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSendMode) return;
        // Queue wins over Abort, and Steer is the fallback when neither of those is checked.
        var mode = QueueMode.IsChecked == true ? SendMode.Queue
            : AbortMode.IsChecked == true ? SendMode.Abort
            : SendMode.Steer;
        // The hint describes the mode only once the write has succeeded.
        if (SendModeStore.Save(mode))
            ShowSendModeHint(SendModeText(mode), "TextMuted");
        else
            ShowSendModeHint("Настройка не записалась: выбор останется только в этом окне.", "Bad");
    }

    private void ShowSendModeHint(string text, string brush)
    {
        SendModeHint.Text = text;
        SendModeHint.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    private void ShowTheme()
    {
        var theme = ThemeStore.Load();
        // The same guard as the send mode: checking a button on load does not save it.
        _loadingTheme = true;
        try
        {
            LightTheme.IsChecked = theme == ThemeSetting.Light;
            DarkTheme.IsChecked = theme == ThemeSetting.Dark;
            SystemTheme.IsChecked = theme == ThemeSetting.System;
        }
        finally
        {
            _loadingTheme = false;
        }
    }

    /// <summary>Выбор темы сохраняется и применяется сразу.</summary>
    private void Theme_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingTheme) return;
        // Light is the fallback when neither Dark nor System is checked.
        var theme = DarkTheme.IsChecked == true ? ThemeSetting.Dark
            : SystemTheme.IsChecked == true ? ThemeSetting.System
            : ThemeSetting.Light;
        // The save result is not checked; the theme is applied to the running app whatever
        // happens.
        ThemeStore.Save(theme);
        ((App)Application.Current).ApplyTheme(theme);
    }

    private void RulesName_Changed(object sender, RoutedEventArgs e)
    {
        // The text is trimmed before checking. A non-null problem rejects it: nothing is saved,
        // and the box keeps what was typed.
        var name = RulesNameBox.Text.Trim();
        var problem = InstructionStore.CheckName(name);
        if (problem is not null)
        {
            ShowRulesHint($"Имя не годится: {problem}", "Bad");
            return;
        }
        // ShowRulesName puts the trimmed name back and recomputes the hint, so the failure note
        // must be written after it.
        var saved = InstructionStore.SaveName(name);
        ShowRulesName(name);
        if (!saved)
            ShowRulesHint("Имя не записалось: выбор останется только в этом окне.", "Bad");
    }

    private void ServerFolder_Changed(object sender, RoutedEventArgs e)
    {
        var folder = ServerFolderBox.Text.Trim();
        // The folder is saved without any check; an empty string means no folder.
        var saved = InstructionStore.SaveFolder(folder);
        ShowServerFolder(folder);
        if (!saved)
            ShowServerHint("Папка не записалась: выбор останется только в этом окне.", "Bad");
    }

    private void RulesNotice_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, and anything but true is saved as false. A failure is shown on
        // the server hint line.
        if (!InstructionStore.SaveRulesNotice(RulesNoticeBox.IsChecked == true))
            ShowServerHint("Настройка не записалась: выбор останется только в этом окне.", "Bad");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Esc закрывает окно.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown reaches the window before the focused control, so Esc closes the window
        // even while a text box has focus.
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Close();
    }

    private void ShowRulesName(string name)
    {
        RulesNameBox.Text = name;
        // An empty name is valid and means no rules, so it is not checked.
        if (name.Length == 0)
        {
            ShowRulesHint("Имя не задано: сессии идут без правил.", "TextMuted");
            return;
        }
        var problem = InstructionStore.CheckName(name);
        if (problem is null)
            ShowRulesHint("Имя уходит серверу: файл он ищет в своей рабочей папке.", "Ok");
        else
            ShowRulesHint($"Имя не годится: {problem}", "Bad");
    }

    private void ShowServerFolder(string folder)
    {
        ServerFolderBox.Text = folder;
        // Only emptiness is tested here; the folder itself is not checked.
        if (folder.Length == 0)
            ShowServerHint("Папка не задана: правил нет.", "TextMuted");
        else
            ShowServerHint("Файлы глобальных правил сервер ищет здесь.", "Ok");
    }

    private void ShowRulesHint(string text, string brush)
    {
        RulesHint.Text = text;
        RulesHint.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }

    private void ShowServerHint(string text, string brush)
    {
        ServerHint.Text = text;
        ServerHint.SetResourceReference(TextBlock.ForegroundProperty, brush);
    }
}
