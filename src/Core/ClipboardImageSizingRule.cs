/*
 * Computes the output size of an image from its dimensions alone. Non-positive sides are rejected,
 * and inputs above the pixel budget are refused. Images that already fit under the long-side limit
 * are left unchanged. Larger images are scaled so their longest side equals the limit while the
 * aspect ratio is kept.
 */
namespace VoxLocal.Core
{
    /// <summary>Cible de redimensionnement, en pixels du résultat.</summary>
    internal readonly record struct ClipboardImageTarget(
        ClipboardImageSizing Verdict,
        int Width,
        int Height)
    {
        /// <summary>
        /// Only these two verdicts carry non-zero dimensions. Invalide and Demesuree carry 0 by 0.
        /// </summary>
        internal bool IsUsable => Verdict is ClipboardImageSizing.Inchangee or ClipboardImageSizing.Reduite;
    }

    /// <summary>
    /// Décide du redimensionnement d'une image, sans aucune interaction avec l'image elle-même.
    ///
    /// Le côté le plus long est cadré à 1568 pixels.
    /// Un côté mesurant zéro ou moins est invalide ; une image trop volumineuse
    /// se voit refuser le calcul.
    /// </summary>
    internal static class ClipboardImageSizingRule
    {
        internal const int LongSideMax = 1568;

        /// <summary>
        /// Nombre maximal de pixels accepté en entrée.
        /// </summary>
        internal const long InputPixelMax = 40_000_000;

        /// <summary>
        /// <paramref name="longSideMax"/> et <paramref name="inputPixelMax"/> sont des paramètres,
        /// pas des constantes rigides.
        /// </summary>
        internal static ClipboardImageTarget Compute(
            int width,
            int height,
            int longSideMax = LongSideMax,
            long inputPixelMax = InputPixelMax)
        {
            if (width <= 0 || height <= 0)
                return new ClipboardImageTarget(ClipboardImageSizing.Invalide, 0, 0);

            // The product is computed in long because 50000 by 50000 overflows int. For example,
            // 8000 by 6000 is 48,000,000 pixels, which exceeds 40,000,000 and is refused.
            if ((long)width * height > inputPixelMax)
                return new ClipboardImageTarget(ClipboardImageSizing.Demesuree, 0, 0);

            var longest = Math.Max(width, height);
            if (longest <= longSideMax)
                return new ClipboardImageTarget(ClipboardImageSizing.Inchangee, width, height);

            // For 3136 by 2000 the factor is 0.5, which gives 1568 by 1000.
            var factor = (double)longSideMax / longest;
            // Square images take this branch, where the height is scaled and the width set to the
            // limit.
            if (width >= height)
            {
                var h = Echelle(height, factor);
                return new ClipboardImageTarget(ClipboardImageSizing.Reduite, longSideMax, h);
            }

            var w = Echelle(width, factor);
            return new ClipboardImageTarget(ClipboardImageSizing.Reduite, w, longSideMax);
        }

        /// <summary>
        /// Rounds halves away from zero and never returns less than 1. For 10000 by 3 the factor is
        /// 0.1568 and 3 becomes 0.47; that rounds to 0, which is raised to 1.
        /// </summary>
        private static int Echelle(int cote, double facteur) =>
            Math.Max(1, (int)Math.Round(cote * facteur, MidpointRounding.AwayFromZero));
    }
}
