/*
 * Holds the voice-action settings: an on/off switch, a hard session timeout in seconds (240 by
 * default), model and effort strings, and a list of pre-authorised servers. Each server entry has
 * an editable tool catalog plus two plain name lists that split its tools into read and write.
 * Nothing here checks that those names appear in the catalog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace VoxLocal.Models;

/// <summary>
/// Actions vocales : piloter Claude Desktop (MCP) par la voix.
/// Les serveurs autorisés et leurs outils (lecture/écriture) sont décrits ici.
/// </summary>
public sealed class ActionsSettings
{
    public bool Enabled { get; set; }
    /// <summary>Délai dur de la session outillée : au-delà, la session est coupée côté VoxLocal.</summary>
    public int TimeoutSeconds { get; set; } = 240;
    /// <summary>Modèle Claude de la session d'action (alias ou identifiant complet).</summary>
    public string Model { get; set; } = "sonnet";
    /// <summary>Effort de raisonnement (low/medium/high) — maîtrise latence + coût.</summary>
    public string Effort { get; set; } = "low";
    // Serveurs pré-autorisés.
    public List<McpServerPermissions> Servers { get; set; } = new();

    /// <summary>
    /// Uses an exact, case-sensitive name match. With duplicate names the first entry wins, and an
    /// unknown name gives null.
    /// </summary>
    public McpServerPermissions? Find(string server)
        => Servers.FirstOrDefault(s =>
            string.Equals(s.Name, server, StringComparison.Ordinal));
}

public sealed class McpServerPermissions
{
    public string Name { get; set; } = "";

    /// <summary>
    /// Outils connus du serveur, modifiables par l'utilisateur : ajouter un outil,
    /// supprimer/renommer un outil, corriger une description.
    /// </summary>
    public List<McpKnownTool> KnownTools { get; set; } = new();

    public List<string> ReadTools { get; set; } = new();
    public List<string> WriteTools { get; set; } = new();
}

/// <summary>
/// Outil MCP du catalogue (nom et description).
/// </summary>
public sealed class McpKnownTool
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
}
