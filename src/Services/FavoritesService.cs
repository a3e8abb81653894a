/*
 * Keeps a list of pinned texts in memory under one lock and mirrors it to favorites.json through
 * AtomicWrite after each change. The constructor resolves the folder and calls Load once. Load
 * caps the list, fills empty ids and repairs slot numbers, so Remove and Move can find entries by
 * id and slot. Pin, Remove, MarkUsed and Move change the list under _gate, write it with
 * SaveLocked, then raise Changed after releasing the lock. The static helpers MakeLabel, Matches
 * and Rank read entries without touching state, so callers filter and sort the copy returned by
 * All.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using VoxLocal.Models;

namespace VoxLocal.Services;

/// <summary>
/// Favoris persistants : textes conservés à l'identique, réinsérables à la demande.
/// Fichier séparé favorites.json à plafond indépendant (MaxEntries) : ce contenu-là ne dépend ni de
/// la compaction de l'historique ni des réinitialisations de réglages. Écriture AtomicWrite, vie
/// privée (texte local, jamais de log du contenu), accès concurrents sérialisés (même patron
/// que HistoryService).
/// </summary>
public sealed class FavoritesService
{
    /// <summary>Plafond des favoris.</summary>
    public const int MaxEntries = 200;

    /// <summary>
    /// The same options are used to read and write, so camelCase keys written here are the ones
    /// read back by Load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>
    /// MakeLabel cuts at this length and then appends an ellipsis, so a label can reach 61
    /// characters (60 + "…").
    /// </summary>
    private const int LabelMaxChars = 60;
    /// <summary>
    /// Either character ends the first line, so CRLF, LF and a lone CR all cut at the first break.
    /// </summary>
    private static readonly char[] LineBreaks = { '\r', '\n' };

    private readonly Logger _log;
    private readonly string _path;
    private readonly IPersistentStore _store;
    /// <summary>
    /// Every read and write of _entries goes through this lock; Count and All read under it, and
    /// All hands out a copy.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// List order is pin order, because Pin appends. Load and Remove replace the whole list rather
    /// than editing it.
    /// </summary>
    private List<FavoriteEntry> _entries = new();

    /// <summary>Résultat de la dernière écriture (pour l'indicateur d'état — un changement ne
    /// survit à un redémarrage que s'il a pu être écrit).</summary>
    public PersistResult LastSave { get; private set; } = PersistResult.Ok;

    /// <summary>Un favori a changé (ajout, retrait, lecture, déplacement de case).</summary>
    public event Action? Changed;

    /// <summary>
    /// Load runs before the constructor returns, so a new instance already holds the stored
    /// favorites.
    /// </summary>
    public FavoritesService(Logger log, string? directory = null, IPersistentStore? store = null)
    {     // Injectables pour les tests : banc temporaire + magasin en mémoire à écrasements.
        _log = log;
        _store = store ?? FileSystemStore.Instance;
        var dir = directory ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VoxLocal");
        // The folder is created up front so the first SaveLocked has somewhere to write.
        _store.CreateDirectory(dir);
        _path = System.IO.Path.Combine(dir, "favorites.json");
        Load();
    }

    public int Count { get { lock (_gate) return _entries.Count; } }

    /// <summary>Copie de la liste des favoris, dans l'ordre où ils ont été épinglés.</summary>
    public IReadOnlyList<FavoriteEntry> All { get { lock (_gate) return _entries.ToList(); } }

    /// <summary>
    /// Épingle un texte. Refuse le vide, le doublon exact (même texte → refusé) et le
    /// dépassement du plafond. Le libellé est dérivé du texte (première ligne nettoyée, coupée à
    /// LabelMaxChars). Le texte est conservé tel quel, espaces de bord retirés.
    /// </summary>
    public PinOutcome Pin(string text)
    {
        // A null text becomes empty; text that is only whitespace, such as "  \n ", trims to
        // nothing and yields Empty.
        var trimmed = text?.Trim() ?? "";
        if (trimmed.Length == 0) return PinOutcome.Empty;
        PersistResult save;
        lock (_gate)
        {
            // Stored texts are trimmed too, because loaded entries may carry edge spaces. The
            // comparison is ordinal, so "Abc" and "abc" are distinct pins.
            if (_entries.Any(e => string.Equals(e.Text.Trim(), trimmed, StringComparison.Ordinal)))
                return PinOutcome.AlreadyPinned;
            // The cap is checked before adding, so the 201st pin returns Full and nothing is
            // written.
            if (_entries.Count >= MaxEntries) return PinOutcome.Full;
            _entries.Add(new FavoriteEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                Text = trimmed,
                Label = MakeLabel(trimmed),
                CreatedAt = DateTime.Now,
                Slot = FirstFreeSlotLocked(),
            });
            // The entry joins the list before the write. If the write fails it stays in memory and
            // the caller gets PinnedNotSaved, unlike Remove, which backs out.
            save = SaveLocked(_entries);
        }
        // Only the text length goes to the log, never the pinned text itself.
        _log.Info($"Favori épinglé ({trimmed.Length} caractères) — {PersistResult.Describe(save.Issue)}.");
        // Raised after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke();
        return save.Succeeded ? PinOutcome.Pinned : PinOutcome.PinnedNotSaved;
    }

    public RemoveOutcome Remove(string id)
    {
        PersistResult save;
        lock (_gate)
        {
            // Builds a filtered copy and leaves _entries untouched; every entry carrying that id
            // is left out.
            var kept = _entries.Where(e => !string.Equals(e.Id, id, StringComparison.Ordinal)).ToList();
            // An unchanged count means no entry had that id, so nothing is written and no event
            // fires.
            if (kept.Count == _entries.Count) return RemoveOutcome.NotFound;
            // The reduced list is written first; _entries only switches to it once the write
            // succeeds.
            save = SaveLocked(kept);
            if (!save.Succeeded)
            {
                // La suppression n'a pas été écrite — le favori doit ressusciter au
                // prochain démarrage, donc on ne le retire pas du contenu affiché (patron
                // d'AddFolder).
                _log.Info("Retrait de favori abandonné — " + PersistResult.Describe(save.Issue) + ".");
                return RemoveOutcome.NotRemoved;
            }
            _entries = kept;
        }
        _log.Info("Favori retiré.");
        Changed?.Invoke();
        return RemoveOutcome.Removed;
    }

    /// <summary>Compteur de lectures + dernière lecture (tri « récents »).</summary>
    public void MarkUsed(string id)
    {
        lock (_gate)
        {
            // An unknown id returns silently, without writing or raising Changed.
            var e = _entries.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
            if (e is null) return;
            // UseCount and LastUsedAt are the first two sort keys in Rank.
            e.UseCount++;
            e.LastUsedAt = DateTime.Now;
            // The write outcome is kept only in LastSave; the in-memory count stays raised even if
            // the write fails.
            SaveLocked(_entries);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Déplace un favori vers une case. Le favori déjà présent à cette case prend
    /// l'ancienne place du déplacé (échange, pas d'écrasement).
    /// </summary>
    public void Move(string id, int toSlot)
    {
        if (toSlot < 0) return;        // Borne basse seulement : l'UI passe des cases d'affichage
        lock (_gate)                   // bornées 0..9, mais une case future 10+ doit rester valide.
        {
            var moved = _entries.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.Ordinal));
            // Moving to the slot the entry already holds is a no-op, with no write and no event.
            if (moved is null || moved.Slot == toSlot) return;
            var displaced = _entries.FirstOrDefault(x => x.Slot == toSlot);
            // Example: A sits in slot 2 and B in slot 5. Move(A, 5) puts B in slot 2 and A in slot
            // 5. If slot 5 was empty, slot 2 simply becomes free.
            if (displaced is not null) displaced.Slot = moved.Slot;      // échange
            moved.Slot = toSlot;
            SaveLocked(_entries);
        }
        Changed?.Invoke();
    }

    /// <summary>Première case libre 0..MaxEntries-1 (plafond = autant de cases que de favoris).</summary>
    private int FirstFreeSlotLocked()
    {
        // A negative slot counts as unassigned and does not reserve a number.
        var used = new HashSet<int>(_entries.Where(e => e.Slot >= 0).Select(e => e.Slot));
        // Example: used slots {0, 1, 3} give 2.
        for (var i = 0; i < MaxEntries; i++)
            if (!used.Contains(i)) return i;
        return _entries.Count;     // Inatteignable sous le plafond ; garde-fou hors-bornes.
    }

    /// <summary>Numérote les favoris sans case (anciens fichiers, épinglages par d'autres voies) :
    /// première case libre, dans l'ordre de la liste ; une case dupliquée est libérée puis
    /// renumérotée.</summary>
    private static void AssignMissingSlots(List<FavoriteEntry> entries)
    {
        var used = new HashSet<int>();
        // OrderBy is stable, so when two entries share a slot the one earlier in the list keeps it
        // and the other is reset to -1.
        foreach (var e in entries.Where(e => e.Slot >= 0).OrderBy(e => e.Slot))
            if (!used.Add(e.Slot)) e.Slot = -1;               // Duplicata : un seul garde la case
        var next = 0;
        // The second pass follows list order and hands out the lowest free numbers. Example: slots
        // [-1, 0, 0, 2] become [1, 0, 3, 2].
        foreach (var e in entries.Where(e => e.Slot < 0))
        {
            while (used.Contains(next)) next++;
            e.Slot = next;
            used.Add(next);
        }
    }

    /// <summary>Libellé d'un favori : première ligne nettoyée, espaces repliés, coupée à 60 caractères
    /// (« … » si coupée) — sert d'aperçu dans l'affichage compact.</summary>
    public static string MakeLabel(string text)
    {
        // Trimming first keeps leading blank lines from producing an empty label.
        var firstLine = (text ?? "").Trim();
        var cut = firstLine.IndexOfAny(LineBreaks);
        if (cut >= 0) firstLine = firstLine[..cut];
        // A null separator splits on any whitespace, so runs of spaces and tabs collapse to single
        // spaces: "a\t  b" becomes "a b".
        firstLine = string.Join(' ', firstLine.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // TrimEnd drops a space left at the cut, so the ellipsis follows a word rather than a
        // blank.
        return firstLine.Length <= LabelMaxChars ? firstLine : firstLine[..LabelMaxChars].TrimEnd() + "…";
    }

    /// <summary>
    /// Filtre : tous les termes de la recherche (séparés par des blancs) doivent apparaître
    /// dans le texte ou le titre, insensible à la casse ET aux accents (razinha = razinhà), le texte
    /// restant présenté à l'identique. Requête vide → tout correspond.
    /// </summary>
    public static bool Matches(FavoriteEntry entry, string query)
    {
        // Terms are split on any whitespace; a query of only blanks gives no terms and matches
        // every entry.
        var terms = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0) return true;
        // IgnoreNonSpace makes diacritics ignorable under the current culture's comparison rules,
        // and IgnoreCase adds case folding.
        var compare = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        const System.Globalization.CompareOptions opts = System.Globalization.CompareOptions.IgnoreCase
                                                       | System.Globalization.CompareOptions.IgnoreNonSpace;
        // Each term is searched on its own, so one term can match in Text and another in Title.
        foreach (var term in terms)
            if (compare.IndexOf(entry.Text, term, opts) < 0
             && compare.IndexOf(entry.Title, term, opts) < 0)
                return false;
        return true;
    }

    /// <summary>
    /// Ordre du tri « récents » : fréquence de lecture d'abord, récence de la dernière
    /// lecture ensuite. La date de création sert de dernier départage. Tri stable : ordre de la
    /// liste préservé à égalité complète.
    /// </summary>
    public static IReadOnlyList<FavoriteEntry> Rank(IEnumerable<FavoriteEntry> entries, string query)
        => entries.Where(e => Matches(e, query))
                  .OrderByDescending(e => e.UseCount)
                  .ThenByDescending(e => e.LastUsedAt ?? DateTime.MinValue)
                  .ThenByDescending(e => e.CreatedAt)
                  .ToList();

    /// <summary>
    /// Garde le plafond au chargement : retire les favoris au-delà de <paramref name="max"/>
    /// (en fin de liste), retourne combien ont sauté. Un <paramref name="max"/> ≤ 0 est rehaussé
    /// à 1. Sans effet sous le plafond.
    /// </summary>
    internal static int CapLoaded(List<FavoriteEntry> entries, int max)
    {
        // Example: max 0 becomes 1, and a 5-entry list keeps only its first entry.
        max = Math.Max(1, max);
        if (entries.Count <= max) return 0;
        var skipped = entries.Count - max;
        // The tail is removed; for a file written by this class, the list is in pin order, so the
        // most recent pins go.
        entries.RemoveRange(max, skipped);
        return skipped;
    }

    private void Load()
    {                               // Sous _gate : construction → un lecteur concurrent ne doit pas voir _entries en cours de remplacement
        lock (_gate)
        {
            // A missing file leaves the empty list from the field initialiser.
            if (!_store.Exists(_path)) return;
            try
            {
                // A JSON null literal deserialises to null and falls back to an empty list.
                _entries = JsonSerializer.Deserialize<List<FavoriteEntry>>(_store.ReadAllText(_path), JsonOpts)
                           ?? new List<FavoriteEntry>();
                // The cap runs before the id and slot repair, so only kept entries get numbered.
                var skipped = CapLoaded(_entries, MaxEntries);
                if (skipped > 0)
                    _log.Info($"{skipped} favori(s) au-delà du plafond écarté(s) au chargement.");
                foreach (var e in _entries.Where(e => string.IsNullOrWhiteSpace(e.Id)))
                    e.Id = Guid.NewGuid().ToString("N");    // ids garantis non vides (cibles Remove/Move)
                // After this call, every entry has a slot of 0 or more, with no two sharing one.
                AssignMissingSlots(_entries);
                _log.Info($"{_entries.Count} favori(s) chargé(s).");
            }
            catch (Exception ex)
            {
                // Fichier illisible : mis de côté en favorites.json.bak, on repart avec une liste vide.
                _log.Error("favorites.json illisible — favoris réinitialisés", ex);
                // Any earlier .bak is deleted first so the move has a free target. The newest
                // unreadable file replaces it, and IO errors here are ignored.
                try { var bak = _path + ".bak"; if (_store.Exists(bak)) _store.Delete(bak); _store.Move(_path, bak); } catch { /* IO best-effort */ }
                _entries = new List<FavoriteEntry>();
            }
        }
    }

    private PersistResult SaveLocked(List<FavoriteEntry> aEcrire)
    {
        // Argument explicite (pas le champ) : Remove écrit la liste réduite avant de l'adopter.
        // Retour mémorisé : l'UI voit si le dernier changement a pu survivre à un redémarrage.
        return LastSave = AtomicWrite.Write(_store, _path,
                   () => JsonSerializer.Serialize(aEcrire, JsonOpts),
                   _log, "favorites.json");
    }
}
