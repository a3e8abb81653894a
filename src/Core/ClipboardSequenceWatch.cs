/*
 * Stores the last noted clipboard sequence and tick along with an armed flag, all behind one lock.
 * Freshness therefore always evaluates a matching pair and never a sequence from one Note with the
 * tick of another. Until Arm is called, and again after Disarm, every answer is Inconnue. Disarm
 * also forgets the noted pair.
 */
namespace VoxLocal.Core
{
    /// <summary>
    /// L'état du suivi de la séquence du presse-papiers, sans dépendre des appels système :
    /// il relève ce que les appels système <b>ont</b> fourni et répond <c>Inconnue</c>
    /// tant que le suivi n'est pas armé.
    /// </summary>
    internal sealed class ClipboardSequenceWatch
    {
        private readonly object _verrou = new();
        private uint? _sequence;
        /// <summary>
        /// Holds 0 when nothing has been noted.
        /// </summary>
        private long _tick;
        private bool _inscrit;

        internal bool IsArmed
        {
            get { lock (_verrou) return _inscrit; }
        }

        internal (uint? Sequence, long Tick) Seen
        {
            get { lock (_verrou) return (_sequence, _tick); }
        }

        /// <summary>
        /// Arming does not clear a pair noted earlier, so that pair is used from now on.
        /// </summary>
        internal void Arm()
        {
            lock (_verrou) _inscrit = true;
        }

        internal void Disarm()
        {
            lock (_verrou)
            {
                _inscrit = false;
                _sequence = null;
                _tick = 0;
            }
        }

        /// <summary>
        /// Recording does not require the watch to be armed. A pair noted while disarmed is kept
        /// until Disarm or the next Note.
        /// </summary>
        internal void Note(uint sequence, long tick)
        {
            lock (_verrou)
            {
                _sequence = sequence;
                _tick = tick;
            }
        }

        internal ClipboardFreshness Freshness(uint currentSequence, long currentTick, long thresholdMs = ClipboardFreshnessRule.FreshWindowMs)
        {
            lock (_verrou)
            {
                if (!_inscrit)
                    return ClipboardFreshness.Inconnue;

                // A null sequence, meaning nothing noted since the last Disarm, yields Inconnue
                // through Evaluate.
                return ClipboardFreshnessRule.Evaluate(currentSequence, _sequence, _tick, currentTick, thresholdMs);
            }
        }
    }
}
