/*
 * Decides whether the power self-test may run. It is allowed only when the active settings name
 * the provider exactly "anthropic", using an ordinal comparison, so "Anthropic" is refused.
 */
using VoxLocal.Models;

namespace VoxLocal.Services;

/// <summary>
/// Porte de l'auto-test de puissance.
///
/// Le harnais RÉÉCRIT <c>Ai.Model</c> / <c>Ai.Effort</c> de la config en cours : il n'est donc
/// permis que sur le prestataire Anthropic. Refus gardé avant l'action.
/// </summary>
public static class SelfTestGuard
{
    public const string MessageRefus =
        "Auto-test réservé au prestataire Anthropic (§7.18.8) : Paramètres → IA → Prestataire.";

    public static bool IsSupported(Settings settings) =>
        string.Equals(settings.Ai.Provider, "anthropic", StringComparison.Ordinal);
}
