/*
 * Keeps dictation history newest first in memory under one lock and writes the whole list to
 * history.json through AtomicWrite on each change. The cap comes from settings and is read again
 * on every Add and at Load, so a lowered limit trims the list at the next add or start. Load runs
 * once from the constructor; an unreadable file is moved aside and the history starts empty. Each
 * write's PersistResult is returned to the caller rather than stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VoxLocal.Models;

namespace VoxLocal.Services;

public sealed class HistoryService
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly Logger _log;
    private readonly SettingsService _settings;
    private readonly string _path;
    private readonly IPersistentStore _store;
    private readonly object _gate = new();
    private List<HistoryEntry> _entries = new();

    public HistoryService(Logger log, SettingsService settings, string? directory = null, IPersistentStore? store = null)
    {     // Injectables pour les tests : banc temporaire + magasin en mémoire à écrasements.
        _log = log;
        _settings = settings;
        _store = store ?? FileSystemStore.Instance;
        var dir = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VoxLocal");
        _store.CreateDirectory(dir);
        _path = Path.Combine(dir, "history.json");
        Load();
    }

    /// <summary>
    /// Returns a copy of the newest entries, because the list is kept newest first.
    /// </summary>
    public IReadOnlyList<HistoryEntry> GetRecent(int count)
    {
        lock (_gate) return _entries.Take(count).ToList();
    }

    /// <summary>
    /// Ajoute une dictée en tête (ordre chronologique décroissant) et borne la liste
    /// à History.MaxEntries.
    /// </summary>
    public PersistResult Add(string text, double durationSeconds)
    {
        // Blank text is ignored and reported as Ok, since nothing needed writing.
        if (string.IsNullOrWhiteSpace(text)) return PersistResult.Ok;
        lock (_gate)
        {
            // Inserting at the front keeps the list newest first, which GetRecent and the trim
            // below rely on.
            _entries.Insert(0, new HistoryEntry
            {
                Timestamp = DateTime.Now,
                Text = text,
                DurationSeconds = durationSeconds
            });
            // Example: a cap of 3 with four entries after the insert drops the oldest. A cap of 0
            // or less is treated as 1.
            var max = Math.Max(1, _settings.Current.History.MaxEntries);
            if (_entries.Count > max) _entries.RemoveRange(max, _entries.Count - max);
            // If the write fails, the new entry still stays in memory; only the returned result
            // shows that it was not saved.
            return SaveLocked(_entries);
        }
    }

    public PersistResult Clear()
    {
        lock (_gate)
        {
            // The empty list is written before being adopted, so a failed write leaves the old
            // history in place.
            var vide = new List<HistoryEntry>();
            var result = SaveLocked(vide);
            // La suppression n'a pas été écrite — l'historique doit ressusciter au
            // prochain démarrage, donc on ne le vide pas en mémoire (patron d'AddFolder).
            if (!result.Succeeded) return result;
            _entries = vide;
            return result;
        }
    }

    /// <summary>
    /// Garde le plafond au chargement : retire les entrées au-delà de <paramref name="max"/>
    /// (les plus anciennes en fin de liste — l'ordre de la liste est l'ordre d'ancienneté), retourne
    /// combien ont sauté. Un <paramref name="max"/> ≤ 0 est rehaussé à 1. Sans effet sous le plafond.
    /// </summary>
    internal static int CapLoaded(List<HistoryEntry> entries, int max)
    {
        // Example: a cap of 3 on 5 loaded entries removes the last 2, the oldest ones.
        max = Math.Max(1, max);
        if (entries.Count <= max) return 0;
        var skipped = entries.Count - max;
        entries.RemoveRange(max, skipped);
        return skipped;
    }

    private void Load()
    {                               // Sous _gate : construction → un lecteur concurrent ne doit pas voir _entries en cours de remplacement
        lock (_gate)
        {
            if (!_store.Exists(_path)) return;
            try
            {
                _entries = JsonSerializer.Deserialize<List<HistoryEntry>>(_store.ReadAllText(_path), JsonOpts)
                           ?? new List<HistoryEntry>();
                // The limit is passed as stored in settings; CapLoaded raises a value of 0 or less
                // to 1.
                var skipped = CapLoaded(_entries, _settings.Current.History.MaxEntries);
                if (skipped > 0)
                    _log.Info($"{skipped} entrée(s) d'historique au-delà du plafond écartée(s) au chargement.");
            }
            catch (Exception ex)
            {
                // Fichier illisible : mis de côté en history.json.bak, on repart avec une liste vide.
                _log.Error("history.json illisible — historique réinitialisé", ex);
                // Any earlier .bak is deleted first so the move has a free target; IO errors here
                // are ignored.
                try { var bak = _path + ".bak"; if (_store.Exists(bak)) _store.Delete(bak); _store.Move(_path, bak); } catch { /* IO best-effort */ }
                _entries = new List<HistoryEntry>();
            }
        }
    }

    private PersistResult SaveLocked(List<HistoryEntry> aEcrire)
    {
        // Argument explicite (pas le champ) : Clear écrit la liste vide avant de l'adopter.
        return AtomicWrite.Write(_store, _path, () => JsonSerializer.Serialize(aEcrire, JsonOpts),
                   _log, "history.json");
    }
}
