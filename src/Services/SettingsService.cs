/*
 * Loads settings.json once at start into Current and writes the whole of Current back through
 * AtomicWrite on each Save. A missing file gives the defaults; an unreadable one is moved aside as
 * settings.json.bak and replaced by repaired defaults (update check off). Values out of their
 * bounds are brought back into them at load.
 */
using System.IO;
using System.Text.Json;
using VoxLocal.Models;

namespace VoxLocal.Services;

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly Logger _log;
    private readonly IPersistentStore _store;
    private readonly string _path;

    public SettingsService(Logger log, string? directory = null, IPersistentStore? store = null)
    {
        _log = log;
        _store = store ?? FileSystemStore.Instance;
        var dir = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VoxLocal");
        _store.CreateDirectory(dir);
        _path = Path.Combine(dir, "settings.json");
    }

    /// <summary>Les réglages en vigueur, partagés par tous les services.</summary>
    public Settings Current { get; private set; } = Settings.CreateDefault();

    public void Load()
    {
        if (!_store.Exists(_path))
        {
            Current = Settings.CreateDefault();
            return;
        }
        try
        {
            var loaded = JsonSerializer.Deserialize<Settings>(_store.ReadAllText(_path), JsonOpts)
                         ?? throw new JsonException("settings.json vide");
            loaded.Bubble.MaxVisible = SettingsBounds.ClampMaxVisible(loaded.Bubble.MaxVisible);
            loaded.Onboarding.Step = SettingsBounds.ClampOnboardingStep(loaded.Onboarding.Step);
            loaded.Ai.Compat.Model = SettingsBounds.ClampCompatModel(loaded.Ai.Compat.Model);
            Current = loaded;
        }
        catch (Exception ex)
        {
            // Fichier illisible : mis de côté en settings.json.bak, réglages réparés.
            _log.Error("settings.json illisible — réglages réparés", ex);
            try { var bak = _path + ".bak"; if (_store.Exists(bak)) _store.Delete(bak); _store.Move(_path, bak); } catch { /* IO best-effort */ }
            Current = new Settings { Behavior = BehaviorSettings.CreateRepaired() };
        }
    }

    public PersistResult Save()
        => AtomicWrite.Write(_store, _path, () => JsonSerializer.Serialize(Current, JsonOpts), _log, "settings.json");
}
