/*
 * Describes the outcome of choosing a capture microphone: the active WASAPI device to use, whether
 * it came from a stored ID, from automatic selection or from a fallback to the Windows default,
 * and an optional message for the user.
 */
using NAudio.CoreAudioApi;
using VoxLocal.Services;

namespace VoxLocal.Core;

public enum DeviceResolutionKind
{
    /// <summary>Device résolu par son ID stable.</summary>
    ById,
    /// <summary>ID périmé : device retrouvé par son nom, ID mis à jour.</summary>
    ByNameIdUpdated,
    /// <summary>Sélection « Automatique (Windows) ».</summary>
    DefaultTracking,
    /// <summary>Device mémorisé indisponible → retour sur le défaut Windows, info à afficher.</summary>
    FallbackToDefault,
    /// <summary>Aucun micro actif.</summary>
    NoDevice,
}

/// <summary>Résultat de résolution d'un device d'entrée micro.</summary>
/// <param name="Device">Device WASAPI capture actif à utiliser.</param>
/// <param name="Kind">Type de résultat de résolution.</param>
/// <param name="UserNotice">Message utilisateur éventuel (ex. device de secours).</param>
public sealed record DeviceResolution(MMDevice? Device, DeviceResolutionKind Kind, string? UserNotice);
