using VoxLocal.Models;

namespace VoxLocal.Services;

/// <summary>
/// Paquet disponible au-delà de la version installée. Le type de la charge reste
/// privé à l'adaptateur : l'etat de l'application ne peut pas installer autre chose.
/// </summary>
public sealed record UpdateCandidate(string Version, object Payload);
