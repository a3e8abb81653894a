/*
 * The settings window opened from the tray, in its plainest form: one scrolling column of
 * sections (microphone, dictation hotkey, behaviour, AI, actions, history, updates). Each control
 * writes into SettingsService.Current; Enregistrer saves the file, and the caller's Closed handler
 * applies what takes effect on close. The hotkey is registered with the system before it is kept.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using VoxLocal.Core;
using VoxLocal.Models;
using VoxLocal.Services;
using VoxLocal.UI.Controls;

namespace VoxLocal.UI;

public sealed class SettingsWindow : Window
{
    private const int DictationHotkeyId = 40961;

    private readonly Logger _log;
    private readonly SettingsService _settings;
    private readonly HotkeyManager _hotkeys;
    private readonly HistoryService _history;
    private readonly CredentialStore _credentials;
    private readonly AiRewriteService _ai;
    private readonly Action _hotkeyChanged;
    private readonly UpdateService _updates;
    private readonly StackPanel _panel = new() { Margin = new Thickness(16) };
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

    public SettingsWindow(Logger log, SettingsService settings, AudioDeviceManager devices, AudioCapture capture,
        StateMachine state, TranscriptionSession session, SpeechEngine engine, HotkeyManager hotkeys,
        HistoryService history, BadgeWindow badge, ModelDownloader downloader, CredentialStore credentials,
        AiRewriteService ai, ActionService actions, AiPowerController power, Action hotkeyChanged,
        FavoritesService favorites, UpdateService updates)
    {
        _log = log;
        _settings = settings;
        _hotkeys = hotkeys;
        _history = history;
        _credentials = credentials;
        _ai = ai;
        _hotkeyChanged = hotkeyChanged;
        _updates = updates;
        Title = "VoxLocal — Paramètres";
        Width = 520;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new ScrollViewer { Content = _panel };
        var current = settings.Current;

        Section("Microphone");
        var micros = new ComboBox();
        micros.Items.Add(new ComboBoxItem { Content = "Micro par défaut", Tag = null });
        foreach (var device in devices.EnumerateCaptureDevices())
            micros.Items.Add(new ComboBoxItem { Content = device.FriendlyName, Tag = device });
        micros.SelectedIndex = Math.Max(0, micros.Items.Cast<ComboBoxItem>()
            .ToList().FindIndex(i => i.Tag is AudioDeviceInfo d && d.Id == current.Audio.DeviceId));
        micros.SelectionChanged += (_, _) =>
        {
            var device = (micros.SelectedItem as ComboBoxItem)?.Tag as AudioDeviceInfo;
            current.Audio.DeviceId = device?.Id ?? "";
            current.Audio.DeviceName = device?.FriendlyName ?? "";
        };
        _panel.Children.Add(micros);
        Number("Silence de fin de dictée (ms)", current.Audio.SilenceDurationMs, v => current.Audio.SilenceDurationMs = v);

        Section("Raccourci de dictée");
        var recorder = new HotkeyRecorder { Text = current.Hotkey.Display };
        recorder.HotkeyCaptured += OnHotkeyCaptured;
        _panel.Children.Add(recorder);

        Section("Comportement");
        Check("Sons de début et de fin", current.Behavior.SoundFeedback, v => current.Behavior.SoundFeedback = v);
        Check("Préserver le presse-papiers", current.Behavior.PreserveClipboard, v => current.Behavior.PreserveClipboard = v);
        Check("Vérifier les mises à jour", current.Behavior.CheckForUpdates, v => current.Behavior.CheckForUpdates = v);
        Check("Dictée continue", current.Transcription.ContinuousEnabled, v => current.Transcription.ContinuousEnabled = v);

        Section("IA");
        Check("Retouche par l'IA", current.Ai.Enabled, v => current.Ai.Enabled = v);
        Check("Correction automatique des dictées", current.Ai.AutoCorrect, v => current.Ai.AutoCorrect = v);
        _panel.Children.Add(new TextBlock { Text = $"Fournisseur : {current.Ai.Provider}" });
        var key = new PasswordBox { Margin = new Thickness(0, 4, 0, 0) };
        var saveKey = new Button { Content = "Enregistrer la clé", Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        saveKey.Click += (_, _) =>
        {
            var ok = _credentials.Save(current.Ai.Provider, key.Password.Trim());
            _ai.InvalidateClient();
            key.Clear();
            _status.Text = ok ? "Clé enregistrée." : "La clé n'a pas pu être enregistrée.";
        };
        _panel.Children.Add(key);
        _panel.Children.Add(saveKey);

        Section("Actions");
        Check("Actions proposées par l'agent", current.Actions.Enabled, v => current.Actions.Enabled = v);

        Section("Historique");
        var clear = new Button { Content = "Effacer l'historique", HorizontalAlignment = HorizontalAlignment.Left };
        clear.Click += (_, _) => _status.Text = _history.Clear() == PersistResult.Ok ? "Historique effacé." : "L'historique n'a pas pu être effacé.";
        _panel.Children.Add(clear);

        Section("Mises à jour");
        var updateText = new TextBlock { Text = UpdateStatusPresenter.Describe(_updates.State, CultureInfo.CurrentCulture), TextWrapping = TextWrapping.Wrap };
        var check = new Button { Content = "Vérifier maintenant", Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        check.Click += async (_, _) =>
        {
            await _updates.CheckForUpdateAsync();
            updateText.Text = UpdateStatusPresenter.Describe(_updates.State, CultureInfo.CurrentCulture);
        };
        _panel.Children.Add(updateText);
        _panel.Children.Add(check);

        var save = new Button { Content = "Enregistrer", Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
        save.Click += (_, _) =>
        {
            var result = _settings.Save();
            _status.Text = result == PersistResult.Ok ? "Paramètres enregistrés." : "Les paramètres n'ont pas pu être enregistrés.";
        };
        _panel.Children.Add(save);
        _panel.Children.Add(_status);
    }

    private void OnHotkeyCaptured(uint modifiers, uint virtualKey, string label)
    {
        var hotkey = _settings.Current.Hotkey;
        if (!_hotkeys.TryRegister(DictationHotkeyId, modifiers, virtualKey, out var error))
        {
            // The previous combination is put back by the manager; the settings keep it too.
            _status.Text = error ?? "Ce raccourci est déjà pris.";
            return;
        }
        hotkey.Modifiers = modifiers;
        hotkey.VirtualKey = virtualKey;
        hotkey.Display = label;
        _log.Info($"Paramètres : raccourci de dictée changé en {label}.");
        _hotkeyChanged();
        _status.Text = $"Raccourci : {label}.";
    }

    private void Section(string title)
        => _panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });

    private void Check(string label, bool value, Action<bool> set)
    {
        var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 2, 0, 2) };
        box.Click += (_, _) => set(box.IsChecked == true);
        _panel.Children.Add(box);
    }

    private void Number(string label, int value, Action<int> set)
    {
        _panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 0) });
        var box = new TextBox { Text = value.ToString(CultureInfo.InvariantCulture) };
        box.LostFocus += (_, _) => { if (int.TryParse(box.Text, out var v)) set(v); };
        _panel.Children.Add(box);
    }
}
