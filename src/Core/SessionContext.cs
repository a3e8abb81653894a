/*
 * Holds the per-session state of a transcription: its audio buffer and sample counters, stop and
 * lifecycle flags, the partial-decode thread, and the confirmed segments joined into the running
 * transcript. Worker tracking pairs EnterWorker/LeaveWorker with a reference count. A drain
 * callback registered through OnWorkersDrained runs once the count is zero, on whichever thread
 * gets there last. All flags here are set-only, and cross-thread reads go through volatile fields,
 * Volatile.Read, Interlocked or a lock.
 */
namespace VoxLocal.Core;

/// <summary>
/// Une session de transcription isolée.
///
/// Cet objet porte tout ce qui appartient à une session afin qu'une nouvelle session puisse
/// démarrer pendant qu'une ancienne s'arrête :
///     — le buffer audio de la session ;
///     — le drapeau d'arrêt ;
///     — la boucle partielle et son thread ;
///     — les segments validés ;
///     — le décompte des workers qui lisent le buffer.
///
/// Le rappel d'égrainage n'est exécuté qu'une fois le dernier worker sorti.
/// </summary>
internal sealed class SessionContext
{
    /// <summary>
    /// This is an int rather than a bool because Interlocked.Exchange needs it; 0 means not
    /// requested, 1 means requested.
    /// </summary>
    private int _stopRequested;
    private volatile bool _partialLoopStop;
    private volatile bool _retired;
    private volatile bool _cancelled;
    private volatile bool _partialRecovery;
    private volatile bool _released;
    private int _liveWorkers;
    /// <summary>
    /// This is a single-shot slot: Drain swaps it to null before invoking it, so each registered
    /// callback runs at most once.
    /// </summary>
    private Action<SessionContext>? _onDrained;

    // Segments validés, dans leur ordre de confirmation ; _segmentsGate protège l'accumulation.
    private readonly object _segmentsGate = new();
    private readonly List<string> _segments = new();

    /// <summary>
    /// It starts as an already completed task, so it is never null before any decode work is
    /// attached.
    /// </summary>
    public System.Threading.Tasks.Task DecodeChain { get; set; } = System.Threading.Tasks.Task.CompletedTask;

    public SessionContext(long id, float[] audio)
    {
        Id = id;
        Audio = audio;
    }

    /// <summary>Identifiant de la session.</summary>
    public long Id { get; }

    /// <summary>Buffer audio de CETTE session.</summary>
    public float[] Audio { get; }

    /// <summary>Échantillons abandonnés en tête de buffer : un horodatage est AudioBase + index de buffer.</summary>
    public long AudioBase { get; set; }

    /// <summary>Échantillons réellement arrivés depuis le début de la session.</summary>
    public long SessionSamples { get; set; }

    /// <summary>Thread de la boucle partielle de CETTE session.</summary>
    public System.Threading.Thread? PartialThread { get; set; }

    /// <summary>
    /// Indique qu'un arrêt a été demandé pour cette session.
    /// Volatile.Read garantit la visibilité immédiate entre le thread GUI et les threads worker.
    /// </summary>
    public bool StopRequested => System.Threading.Volatile.Read(ref _stopRequested) != 0;

    /// <summary>
    /// Demande l'arrêt de façon atomique (Interlocked.Exchange) : une seule requête
    /// d'arrêt peut être signalée par session, même en cas d'appels concurrents.
    /// Retourne true au premier appel, false aux suivants.
    /// </summary>
    public bool TryRequestStop() => System.Threading.Interlocked.Exchange(ref _stopRequested, 1) == 0;

    /// <summary>Arrêt de la boucle partielle, distinct du drapeau d'arrêt de la session.</summary>
    public bool PartialLoopStop
    {
        get => _partialLoopStop;
        set => _partialLoopStop = value;
    }

    /// <summary>
    /// Vrai une fois la session retirée.
    /// </summary>
    public bool Retired => _retired;

    /// <summary>
    /// No method clears this flag; once retired, both CanPublish properties stay false.
    /// </summary>
    public void Retire() => _retired = true;

    /// <summary>
    /// Vrai si le décodage partiel peut être publié : boucle non arrêtée, pas d'arrêt demandé
    /// et session non retirée.
    /// </summary>
    public bool CanPublishPartial => !_partialLoopStop && !StopRequested && !_retired;

    /// <summary>
    /// Vrai si la transcription cumulée peut être publiée (session non retirée).
    /// </summary>
    public bool CanPublishAccumulated => !_retired;

    /// <summary>Ajoute un segment validé en fin de liste et renvoie la transcription cumulée.</summary>
    public string AppendSegment(string text)
    {
        // Joining inside the lock makes the returned string match the list right after this
        // append. For example, "bonjour" then "monde" gives "bonjour monde"; an empty segment
        // yields a double space.
        lock (_segmentsGate)
        {
            _segments.Add(text);
            return string.Join(" ", _segments);
        }
    }

    /// <summary>Transcription cumulée de la session (segments joints par un espace).</summary>
    public string Accumulated
    {
        get
        {
            lock (_segmentsGate)
                return string.Join(" ", _segments);
        }
    }

    public int SegmentCount
    {
        get
        {
            lock (_segmentsGate)
                return _segments.Count;
        }
    }

    public bool Cancelled => _cancelled;

    /// <summary>
    /// Cancelled and PartialRecovery are one-way: nothing in this class resets them.
    /// </summary>
    public void MarkCancelled() => _cancelled = true;

    public bool PartialRecovery => _partialRecovery;

    public void MarkPartialRecovery() => _partialRecovery = true;

    /// <summary>
    /// Vrai une fois le rappel d'égrainage exécuté, après la sortie du dernier worker.
    /// </summary>
    public bool Released => _released;

    /// <summary>Workers qui lisent actuellement ce buffer.</summary>
    public int LiveWorkers => System.Threading.Volatile.Read(ref _liveWorkers);

    /// <summary>Vrai tant qu'au moins un worker lit ce buffer.</summary>
    public bool HasLiveWorkers => LiveWorkers > 0;

    /// <summary>À appeler AVANT de soumettre un travail qui lira ce buffer.</summary>
    public void EnterWorker() => System.Threading.Interlocked.Increment(ref _liveWorkers);

    /// <summary>Relâche le worker : le DERNIER qui sort déclenche l'égrainage.</summary>
    public void LeaveWorker()
    {
        // Only the decrement that lands exactly on zero drains. For example, with two workers, the
        // first leave goes 2→1 and does nothing, and the second goes 1→0 and runs the callback.
        if (System.Threading.Interlocked.Decrement(ref _liveWorkers) == 0)
            Drain();
    }

    /// <summary>Enregistre le rappel d'égrainage. Si aucun worker ne tient le buffer,
    /// l'égrainage est immédiat sur le thread appelant.</summary>
    public void OnWorkersDrained(Action<SessionContext> callback)
    {
        // LeaveWorker and this method may both reach Drain concurrently. The exchange in Drain
        // lets only one of them take the callback. If the count is already zero here, it runs
        // immediately on the caller.
        Interlocked.Exchange(ref _onDrained, callback);
        if (!HasLiveWorkers)
            Drain();
    }

    private void Drain()
    {
        Action<SessionContext>? callback = Interlocked.Exchange(ref _onDrained, null);
        // If the count reaches zero before any callback is registered, nothing happens and
        // Released stays false until registration.
        if (callback is null)
            return;
        // Released is set before the callback runs, so the callback already sees the session as
        // released.
        _released = true;
        callback(this);
    }
}
