/*
 * Classifies clipboard content as fresh, old or unknown by comparing a remembered sequence number
 * and tick with the current ones. It has no state, so identical inputs always give the same
 * verdict.
 */
namespace VoxLocal.Core
{
    /// <summary>
    /// Le choix pur entre <see cref="ClipboardFreshness"/> et le numéro de séquence du presse-papiers :
    /// une séquence inconnue ou changée, ou une horloge qui recule, donne <c>Inconnue</c> ; sinon
    /// l'âge comparé au seuil donne <c>Ancienne</c> ou <c>Fraiche</c>.
    /// </summary>
    internal static class ClipboardFreshnessRule
    {
        /// <summary>
        /// The same unit as the ticks passed to Evaluate.
        /// </summary>
        internal const long FreshWindowMs = 60_000; // 1 minute

        /// <summary>
        /// Une valeur <b>inconnue</b> ne fournit pas de preuve d'ancienneté. Elle n'est pas ancienne.
        /// </summary>
        internal static ClipboardFreshness Evaluate(
            uint currentSequence,
            uint? seenSequence,
            long seenTick,
            long currentTick,
            long thresholdMs = FreshWindowMs)
        {
            if (seenSequence == null)
                return ClipboardFreshness.Inconnue;
            if (seenSequence.Value != currentSequence)
                return ClipboardFreshness.Inconnue;
            // A clock that goes backwards gives no usable age, so the result is not guessed.
            if (currentTick < seenTick)
                return ClipboardFreshness.Inconnue;
            // The boundary counts as old. With seenTick 1000, currentTick 61000 gives an age of
            // 60000, which is Ancienne; currentTick 60999 gives 59999, which is Fraiche.
            return (currentTick - seenTick) >= thresholdMs
                ? ClipboardFreshness.Ancienne
                : ClipboardFreshness.Fraiche;
        }
    }
}
