/*
 * The settings window opened from the tray, in its plainest form: one scrolling column of
 * sections (language and appearance, windows, microphone, hotkeys, dictation, behaviour, AI,
 * vocabulary, actions, history, updates). Each control writes into SettingsService.Current;
 * Enregistrer saves the file, and so does closing the window, after which the caller's Closed
 * handler applies what takes effect on close. A hotkey is registered with the system before it is
 * kept. Every text goes through Loc, and a language change rebuilds the column in that language.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using VoxLocal.Core;
using VoxLocal.Models;
using VoxLocal.Resources;
using VoxLocal.Services;
using VoxLocal.UI.Controls;

namespace VoxLocal.UI;

/// <summary>
/// Every control reads its value from SettingsService.Current when Build runs and writes back into
/// that same object on each change. Nothing reaches the file until Save runs, either from the
/// button or from Closing.
/// </summary>
public sealed class SettingsWindow : Window
{
    private readonly Logger _log;
    private readonly SettingsService _settings;
    private readonly AudioDeviceManager _devices;
    private readonly HotkeyManager _hotkeys;
    private readonly HistoryService _history;
    private readonly BadgeWindow _badge;
    private readonly CredentialStore _credentials;
    private readonly AiRewriteService _ai;
    private readonly ActionService _actions;
    /// <summary>
    /// This is called only after a new dictation hotkey has been registered, and not for the other
    /// hotkeys.
    /// </summary>
    private readonly Action _hotkeyChanged;
    private readonly UpdateService _updates;
    /// <summary>
    /// It receives the chosen language code, and Build runs again afterwards so the texts come out
    /// in that language.
    /// </summary>
    private readonly Action<string> _applyLanguage;
    private readonly StackPanel _panel = new() { Margin = new Thickness(16) };
    /// <summary>
    /// It is kept across rebuilds: Build adds it back to each new column and ShowServers refills
    /// it.
    /// </summary>
    private readonly StackPanel _servers = new();
    /// <summary>
    /// It is a field rather than a local in Build, so a message survives a rebuild. Build puts it
    /// last in each column.
    /// </summary>
    private readonly TextBlock _status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>The servers the agent reported at the last « Actualiser », null before it.</summary>
    private IReadOnlyList<McpServerStatus>? _seen;
    /// <summary>Set once a failed save has kept the window open, so the next close goes through.</summary>
    private bool _saveFailureShown;

    public SettingsWindow(Logger log, SettingsService settings, AudioDeviceManager devices, AudioCapture capture,
        StateMachine state, TranscriptionSession session, SpeechEngine engine, HotkeyManager hotkeys,
        HistoryService history, BadgeWindow badge, ModelDownloader downloader, CredentialStore credentials,
        AiRewriteService ai, ActionService actions, AiPowerController power, Action hotkeyChanged,
        FavoritesService favorites, UpdateService updates, Action<string> applyLanguage)
    {
        _log = log;
        _settings = settings;
        _devices = devices;
        _hotkeys = hotkeys;
        _history = history;
        _badge = badge;
        _credentials = credentials;
        _ai = ai;
        _actions = actions;
        _hotkeyChanged = hotkeyChanged;
        _updates = updates;
        _applyLanguage = applyLanguage;
        Width = 520;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new ScrollViewer { Content = _panel };
        // Closing saves every time. Only the first failed save holds the window open, and
        // _saveFailureShown is never set back to false, so every later close goes through whether
        // the save works or not.
        Closing += (_, e) =>
        {
            var result = _settings.Save();
            // The badge takes its saved text size and opacity at once.
            if (result.Succeeded) _badge.RefreshAppearance();
            if (result.Succeeded || _saveFailureShown) return;
            // The window stays open once, so the failure is seen where the window shows the others.
            _saveFailureShown = true;
            // Cancelling keeps the window and its status line on screen, showing the failure
            // label.
            e.Cancel = true;
            _status.Text = Loc.F("App_Reglages_EchecEnregistrement_Format", result.Label);
        };
        // Build runs after the Closing handler is attached, and it fills _panel, which is already
        // the scroll viewer's content.
        Build();
    }

    /// <summary>Builds the column from the current settings in the current language.</summary>
    private void Build()
    {
        // Every lambda below captures this object, so edits land in whatever Current was when this
        // Build ran.
        var current = _settings.Current;
        // Clearing drops the previous controls and their handlers, and nothing is lost because the
        // values live in the settings. It also frees _servers and _status, which can have only one
        // parent each, so they can be added again.
        _panel.Children.Clear();
        Title = Loc.T("App_Reglages_Titre");

        Section(Loc.T("App_Reglages_Apparence"));
        Choice(Loc.T("App_Reglages_Langue"), current.Appearance.Language, v =>
            {
                current.Appearance.Language = v;
                _applyLanguage(v);
                // The rebuild is queued on the dispatcher instead of run here, so the combo box
                // raising this SelectionChanged is not torn down while its handler still runs.
                Dispatcher.InvokeAsync(Build);
            },
            LocalizationCatalog.LanguesAdmises.Select(l => (l, Loc.T($"Parcours_Langue_{l}"))).ToArray());
        // The stored values are these strings (Auto, Clair, Sombre), not the ThemeMode names. A
        // saved value outside the list leaves the box with no selection.
        Choice(Loc.T("App_Reglages_Theme"), current.Appearance.Theme, v => current.Appearance.Theme = v,
            ("Auto", Loc.T("App_Reglages_Auto")), ("Clair", Loc.T("App_Reglages_Theme_Clair")), ("Sombre", Loc.T("App_Reglages_Theme_Sombre")));
        Choice(Loc.T("App_Reglages_Verre"), current.Appearance.GlassEffects, v => current.Appearance.GlassEffects = v,
            ("Auto", Loc.T("App_Reglages_Auto")), ("Toujours", Loc.T("App_Reglages_Verre_Toujours")), ("Jamais", Loc.T("App_Reglages_Verre_Jamais")));
        Check(Loc.T("App_Reglages_Aura"), current.Appearance.Aura, v => current.Appearance.Aura = v);

        Section(Loc.T("App_Reglages_Fenetres"));
        Check(Loc.T("App_Reglages_Badge"), current.Badge.Enabled, v => current.Badge.Enabled = v);
        Choice(Loc.T("App_Reglages_Badge_Taille"), current.Badge.TextSize, v => current.Badge.TextSize = v,
            ("Petite", Loc.T("App_Reglages_Badge_Petite")), ("Moyenne", Loc.T("App_Reglages_Badge_Moyenne")), ("Grande", Loc.T("App_Reglages_Badge_Grande")));
        _panel.Children.Add(new TextBlock { Text = Loc.T("App_Reglages_Badge_Opacite"), Margin = new Thickness(0, 6, 0, 0) });
        // Minimum and Maximum are set before Value, so a saved opacity outside 0.6–1 shows coerced
        // into the range. The handler is attached only afterwards, so it writes nothing until the
        // slider moves.
        var opacity = new Slider { Minimum = 0.6, Maximum = 1, Value = current.Badge.Opacity };
        // The badge takes the new opacity only after a successful save calls RefreshAppearance.
        opacity.ValueChanged += (_, e) => current.Badge.Opacity = e.NewValue;
        _panel.Children.Add(opacity);
        Check(Loc.T("App_Reglages_Bulles"), current.Bubble.Enabled, v => current.Bubble.Enabled = v);
        Check(Loc.T("App_Reglages_Palette"), current.Favorites.PaletteEnabled, v => current.Favorites.PaletteEnabled = v);

        Section(Loc.T("App_Reglages_Micro"));
        var micros = new ComboBox();
        // The first entry stands for the system default device and carries a null tag.
        micros.Items.Add(new ComboBoxItem { Content = Loc.T("App_Reglages_Micro_Defaut"), Tag = null });
        foreach (var device in _devices.EnumerateCaptureDevices())
            micros.Items.Add(new ComboBoxItem { Content = device.FriendlyName, Tag = device });
        // FindIndex gives −1 when no listed device has the saved id, as with an unplugged device
        // or an empty id, and Math.Max turns that into the default entry. The saved id itself
        // stays until the user picks again. The index is set before SelectionChanged is attached,
        // so this first selection writes nothing.
        micros.SelectedIndex = Math.Max(0, micros.Items.Cast<ComboBoxItem>()
            .ToList().FindIndex(i => i.Tag is AudioDeviceInfo d && d.Id == current.Audio.DeviceId));
        micros.SelectionChanged += (_, _) =>
        {
            var device = (micros.SelectedItem as ComboBoxItem)?.Tag as AudioDeviceInfo;
            // Picking the default entry stores an empty id and an empty name.
            current.Audio.DeviceId = device?.Id ?? "";
            current.Audio.DeviceName = device?.FriendlyName ?? "";
        };
        _panel.Children.Add(micros);
        Number(Loc.T("App_Reglages_Micro_Silence"), current.Audio.SilenceDurationMs, v => current.Audio.SilenceDurationMs = v);

        Section(Loc.T("App_Reglages_Raccourcis"));
        Hotkey(Loc.T("Hotkey_Nom_Dictee"), current.Hotkey, () => HotkeyManager.DictationId);
        // Turning the rewrite on registers its saved combination and shows any refusal in the
        // status line. Turning it off releases the hotkey at once.
        Check(Loc.T("App_Reglages_Retouche"), current.SelectionRewrite.Enabled, v =>
        {
            current.SelectionRewrite.Enabled = v;
            var hotkey = current.SelectionRewrite.Hotkey;
            if (!v) _hotkeys.Unregister(HotkeyManager.SelectionRewriteId);
            else if (!_hotkeys.TryRegister(HotkeyManager.SelectionRewriteId, hotkey.Modifiers, hotkey.VirtualKey, out var error))
                _status.Text = error ?? Loc.T("Hotkey_DejaPris");
        });
        // The id is asked for at capture time, so while the rewrite is off a captured combination
        // is only stored and not registered.
        Hotkey(Loc.T("Hotkey_Nom_Retouche"), current.SelectionRewrite.Hotkey,
            () => current.SelectionRewrite.Enabled ? HotkeyManager.SelectionRewriteId : null);
        Check(Loc.T("App_Reglages_Retouche_Question"), current.SelectionRewrite.AskWhenNoSelection, v => current.SelectionRewrite.AskWhenNoSelection = v);
        Check(Loc.T("App_Reglages_Continue"), current.Transcription.ContinuousEnabled, v => current.Transcription.ContinuousEnabled = v);
        // Registered by App when the window closes.
        Hotkey(Loc.T("Hotkey_Nom_Continu"), current.Transcription.ContinuousHotkey, () => null);

        Section(Loc.T("App_Reglages_Dictee"));
        Check(Loc.T("App_Reglages_Dictee_ArretAuto"), current.Transcription.AutoStopEnabled, v => current.Transcription.AutoStopEnabled = v);
        Number(Loc.T("App_Reglages_Dictee_ArretAuto_Silence"), current.Transcription.AutoStopSilenceMs, v => current.Transcription.AutoStopSilenceMs = v);
        Check(Loc.T("App_Reglages_Dictee_Partiel"), current.Transcription.ShowPartialText, v => current.Transcription.ShowPartialText = v);
        // The mode is shown by its enum name and the choices use nameof, so Enum.Parse always gets
        // a name it knows.
        Choice(Loc.T("App_Reglages_Dictee_Mode"), current.Transcription.DefaultMode.ToString(),
            v => current.Transcription.DefaultMode = Enum.Parse<TranscriptionMode>(v),
            (nameof(TranscriptionMode.Dictation), Loc.T("App_Reglages_Dictee_Mode_Dictee")),
            (nameof(TranscriptionMode.Prompt), Loc.T("App_Reglages_Dictee_Mode_Consigne")));

        Section(Loc.T("App_Reglages_Comportement"));
        Check(Loc.T("App_Reglages_Sons"), current.Behavior.SoundFeedback, v => current.Behavior.SoundFeedback = v);
        Check(Loc.T("App_Reglages_PressePapiers"), current.Behavior.PreserveClipboard, v => current.Behavior.PreserveClipboard = v);
        Check(Loc.T("App_Reglages_MisesAJour_Auto"), current.Behavior.CheckForUpdates, v => current.Behavior.CheckForUpdates = v);

        Section(Loc.T("App_Reglages_Ia"));
        Check(Loc.T("App_Reglages_Ia_Retouche"), current.Ai.Enabled, v => current.Ai.Enabled = v);
        Check(Loc.T("App_Reglages_Ia_Correction"), current.Ai.AutoCorrect, v => current.Ai.AutoCorrect = v);
        Choice(Loc.T("App_Reglages_Ia_Fournisseur"), current.Ai.Provider, v =>
            {
                current.Ai.Provider = v;
                // Dropping the client makes the next AI request build a new one for the new
                // provider.
                _ai.InvalidateClient();
            },
            ("anthropic", Loc.T("Parcours_Ia_Claude_Nom")), ("openai-compat", Loc.T("App_Reglages_Ia_Compatible")));
        Text(Loc.T("App_Reglages_Ia_Modele"), current.Ai.Model, v => current.Ai.Model = v);
        var key = new PasswordBox { Margin = new Thickness(0, 4, 0, 0) };
        var saveKey = Button(Loc.T("App_Reglages_Ia_Cle"));
        saveKey.Click += (_, _) =>
        {
            // The key is stored, trimmed, under the provider selected now. The box is emptied
            // whether the store succeeds or not, and the client is dropped so the new key is
            // picked up.
            var ok = _credentials.Save(current.Ai.Provider, key.Password.Trim());
            _ai.InvalidateClient();
            key.Clear();
            _status.Text = Loc.T(ok ? "App_Reglages_Ia_Cle_Enregistree" : "App_Reglages_Ia_Cle_Echec");
        };
        _panel.Children.Add(key);
        _panel.Children.Add(saveKey);
        // The variable is declared first so the handler can reach the box that Check returns.
        CheckBox? images = null;
        images = Check(Loc.T("App_Reglages_Ia_Images"), current.Ai.AttachImages, v =>
        {
            // The clipboard's images go to the provider only once the user has agreed to it.
            if (v && !current.Ai.ImagesConsentGiven)
                current.Ai.ImagesConsentGiven = MessageBox.Show(this, Loc.T("App_Reglages_Ia_Images_Consentement"), Title,
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
            // Declining leaves consent false, so the option stays off and the box is unchecked
            // again: check it, answer No, and AttachImages is false with the box cleared. Once
            // consent is given it is kept, and the question is not asked again, even after
            // unchecking.
            current.Ai.AttachImages = v && current.Ai.ImagesConsentGiven;
            // Setting IsChecked from code raises no Click, so this line does not call the handler
            // again.
            images!.IsChecked = current.Ai.AttachImages;
        });
        var compat = current.Ai.Compat;
        _panel.Children.Add(new TextBlock { Text = Loc.T("App_Reglages_Ia_Compatible"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        Choice(Loc.T("App_Reglages_Ia_Prereglage"), compat.Preset, v =>
            {
                // The rebuild redraws the fields below from compat, so whatever the preset wrote
                // into it shows at once.
                OnboardingIa.AppliquerLePrereglage(compat, v);
                _ai.InvalidateClient();
                Dispatcher.InvokeAsync(Build);
            },
            SettingsBounds.CompatPresets.Select(p => (p.Key, p.Label))
                .Append((SettingsBounds.CompatPresetCustom, Loc.T("App_Reglages_Ia_Personnalise"))).ToArray());
        // Each keystroke writes the trimmed address.
        Text(Loc.T("App_Reglages_Ia_Adresse"), compat.BaseUrl, v => compat.BaseUrl = v.Trim());
        // The stored model is clamped on each keystroke, but the box keeps the text as typed, so
        // the two can differ.
        Text(Loc.T("App_Reglages_Ia_Modele"), compat.Model, v => compat.Model = SettingsBounds.ClampCompatModel(v));
        Check(Loc.T("App_Reglages_Ia_LireReponse"), compat.SpeakAnswer, v => compat.SpeakAnswer = v);
        Check(Loc.T("App_Reglages_Ia_ImagesAttestees"), compat.ImagesAttested, v => compat.ImagesAttested = v);

        Section(Loc.T("App_Reglages_Vocabulaire"));
        // Terms are shown one a line and split back on each keystroke. TrimEntries also removes
        // the \r left by pasted Windows line ends.
        Lines(_panel, Loc.T("App_Reglages_Vocabulaire_Termes"), string.Join("\n", current.Vocabulary.TechnicalTerms),
            v => current.Vocabulary.TechnicalTerms = SplitLines(v));
        // Rules make a round trip through FormatRules and ParseRules, and the text is parsed again
        // on each keystroke.
        Lines(_panel, Loc.T("App_Reglages_Vocabulaire_Regles"), VocabularySettings.FormatRules(current.Vocabulary.Rules),
            v => current.Vocabulary.Rules = VocabularySettings.ParseRules(v));

        Section(Loc.T("App_Reglages_Actions"));
        Check(Loc.T("App_Reglages_Actions_Activees"), current.Actions.Enabled, v => current.Actions.Enabled = v);
        var refresh = Button(Loc.T("App_Reglages_Actions_Actualiser"));
        refresh.Click += async (_, _) =>
        {
            // The button stays disabled during the await so two refreshes cannot overlap.
            refresh.IsEnabled = false;
            // Rescan runs before the listing, so the list reflects the agent as it is found now.
            _actions.Agent.Rescan();
            // A list command that times out or fails to start shows as no server.
            try { _seen = await _actions.Agent.ListServersAsync(CancellationToken.None); }
            catch (Exception ex) { _log.Warn("Actions : relevé des serveurs impossible.", ex); _seen = []; }
            refresh.IsEnabled = true;
            // A missing agent is reported ahead of an empty list. When servers are found, the
            // status line is cleared.
            _status.Text = !_actions.Agent.IsInstalled ? Loc.T("App_Reglages_Actions_AgentAbsent")
                : _seen.Count == 0 ? Loc.T("App_Reglages_Actions_AucunServeur") : "";
            ShowServers();
        };
        _panel.Children.Add(refresh);
        _panel.Children.Add(_servers);
        // This first call shows the saved servers. After a rebuild it also shows those from the
        // last refresh, since _seen is kept.
        ShowServers();

        Section(Loc.T("App_Reglages_Historique"));
        Number(Loc.T("App_Reglages_Historique_Max"), current.History.MaxEntries, v => current.History.MaxEntries = v);
        var clear = Button(Loc.T("App_Reglages_Historique_Effacer"));
        // Only PersistResult.Ok counts as cleared, and any other result shows the failure text.
        clear.Click += (_, _) => _status.Text = Loc.T(_history.Clear() == PersistResult.Ok ? "App_Reglages_Historique_Efface" : "App_Reglages_Historique_Echec");
        _panel.Children.Add(clear);

        Section(Loc.T("App_Reglages_MisesAJour"));
        // The text is built once per Build and again after each manual check.
        var updateText = new TextBlock { Text = UpdateStatusPresenter.Describe(_updates.State, CultureInfo.CurrentCulture), TextWrapping = TextWrapping.Wrap };
        var check = Button(Loc.T("App_Reglages_MisesAJour_Verifier"));
        check.Click += async (_, _) =>
        {
            await _updates.CheckForUpdateAsync();
            updateText.Text = UpdateStatusPresenter.Describe(_updates.State, CultureInfo.CurrentCulture);
        };
        _panel.Children.Add(updateText);
        _panel.Children.Add(check);

        // IsDefault makes Enter press this button, except in the multi-line boxes, where
        // AcceptsReturn makes Enter start a new line.
        var save = new Button { Content = Loc.T("App_Reglages_Enregistrer"), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
        save.Click += (_, _) =>
        {
            // This is the same save as on closing, but the window stays open and the outcome goes
            // to the status line.
            var result = _settings.Save();
            if (result.Succeeded) _badge.RefreshAppearance();
            _status.Text = result.Succeeded ? Loc.T("App_Reglages_Enregistres") : Loc.F("App_Reglages_EchecEnregistrement_Format", result.Label);
        };
        _panel.Children.Add(save);
        _panel.Children.Add(_status);
    }

    /// <summary>
    /// Each server the agent reported at the last refresh, or saved before, with its state and
    /// hint, and its read and write tool names one a line, kept in Actions.Servers.
    /// </summary>
    private void ShowServers()
    {
        var actions = _settings.Current.Actions;
        _servers.Children.Clear();
        // Servers from the last refresh come first, then saved ones that were not seen, and
        // Distinct keeps one row per name. Before any refresh only the saved servers show.
        var names = (_seen?.Select(s => s.Name) ?? []).Concat(actions.Servers.Select(s => s.Name)).Distinct();
        foreach (var name in names)
        {
            var status = _seen?.FirstOrDefault(s => s.Name == name);
            // A reported server shows as "name — State", with its hint on a second line when it
            // has one. A server that is only saved shows its name alone.
            var state = status is null ? "" : " — " + status.State + (status.Hint is null ? "" : "\n" + status.Hint);
            _servers.Children.Add(new TextBlock { Text = name + state, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
            // The saved entry is created only when the user edits one of its tool boxes, so
            // listing a newly reported server adds nothing to the settings. Each call searches
            // first, so the two boxes share one entry.
            McpServerPermissions Permissions()
            {
                if (actions.Find(name) is { } found) return found;
                var added = new McpServerPermissions { Name = name };
                actions.Servers.Add(added);
                return added;
            }
            // A server with no saved entry starts with empty boxes.
            Lines(_servers, Loc.T("App_Reglages_Actions_Lecture"), string.Join("\n", actions.Find(name)?.ReadTools ?? []),
                v => Permissions().ReadTools = SplitLines(v));
            Lines(_servers, Loc.T("App_Reglages_Actions_Ecriture"), string.Join("\n", actions.Find(name)?.WriteTools ?? []),
                v => Permissions().WriteTools = SplitLines(v));
        }
    }

    /// <summary>A hotkey field: a captured combination is registered under the id given at that
    /// moment, if any, before the settings keep it.</summary>
    private void Hotkey(string label, HotkeySettings hotkey, Func<int?> id)
    {
        _panel.Children.Add(new TextBlock { Text = Loc.F("App_Reglages_Raccourci_Libelle_Format", label), Margin = new Thickness(0, 6, 0, 0) });
        var recorder = new HotkeyRecorder { Text = hotkey.Display };
        recorder.HotkeyCaptured += (modifiers, virtualKey, display) =>
        {
            // The id is read on each capture, so the target follows settings changed since the
            // field was built.
            var registered = id();
            // With a null id the combination is stored without being registered.
            if (registered is { } hotkeyId && !_hotkeys.TryRegister(hotkeyId, modifiers, virtualKey, out var error))
            {
                // The previous combination is put back by the manager; the settings keep it too.
                _status.Text = error ?? Loc.T("Hotkey_DejaPris");
                return;
            }
            hotkey.Modifiers = modifiers;
            hotkey.VirtualKey = virtualKey;
            hotkey.Display = display;
            _log.Info($"Paramètres : raccourci « {label} » changé en {display}.");
            // Only the dictation hotkey notifies the caller.
            if (registered == HotkeyManager.DictationId) _hotkeyChanged();
            _status.Text = Loc.F("App_Reglages_Raccourci_Format", label, display);
        };
        _panel.Children.Add(recorder);
    }

    /// <summary>One value a line, trimmed, blank lines left out.</summary>
    private static List<string> SplitLines(string text)
        => text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();

    private void Section(string title)
        => _panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });

    private static Button Button(string text)
        => new() { Content = text, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>
    /// Click, unlike Checked, is not raised when IsChecked is set from code, so correcting a box
    /// from its own handler does not loop.
    /// </summary>
    private CheckBox Check(string label, bool value, Action<bool> set)
    {
        var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 2, 0, 2) };
        box.Click += (_, _) => set(box.IsChecked == true);
        _panel.Children.Add(box);
        return box;
    }

    private void Number(string label, int value, Action<int> set)
    {
        _panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 0) });
        var box = new TextBox { Text = value.ToString(CultureInfo.InvariantCulture) };
        // Text that does not parse writes nothing, so the last valid number stays: typing 1, 12,
        // 12a stores 1, then 12, and keeps 12. An empty box keeps the last number too. Parsing
        // uses the current culture, while the value is first shown in the invariant culture.
        box.TextChanged += (_, _) => { if (int.TryParse(box.Text, out var v)) set(v); };
        _panel.Children.Add(box);
    }

    private void Text(string label, string value, Action<string> set)
    {
        _panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 0) });
        var box = new TextBox { Text = value };
        // Every keystroke writes the whole text, unchanged.
        box.TextChanged += (_, _) => set(box.Text);
        _panel.Children.Add(box);
    }

    /// <summary>
    /// The method is static and takes its target panel, so ShowServers can put its boxes into
    /// _servers instead of the main column.
    /// </summary>
    private static void Lines(Panel into, string label, string value, Action<string> set)
    {
        into.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
        var box = new TextBox { Text = value, AcceptsReturn = true, MinLines = 3, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        box.TextChanged += (_, _) => set(box.Text);
        into.Children.Add(box);
    }

    /// <summary>A list of values shown by their texts; an unknown value selects nothing.</summary>
    private void Choice(string label, string value, Action<string> set, params (string Value, string Text)[] choices)
    {
        _panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 0) });
        var box = new ComboBox();
        foreach (var (v, text) in choices)
            box.Items.Add(new ComboBoxItem { Content = text, Tag = v });
        // An unknown value gives index −1, so nothing is selected. The index is set before
        // SelectionChanged is attached, so only the user's picks write.
        box.SelectedIndex = Array.FindIndex(choices, c => c.Value == value);
        // Only an item with a string tag writes, and a cleared selection does nothing.
        box.SelectionChanged += (_, _) => { if ((box.SelectedItem as ComboBoxItem)?.Tag is string v) set(v); };
        _panel.Children.Add(box);
    }
}
