namespace VoxLocal.Models;

/// <summary>
/// Post-traitement d'un transcript : dictée ordinaire, ou consigne destinée à une IA
/// (sessions ouvertes par un agent).
/// </summary>
public enum TranscriptionMode
{
    Dictation,
    Prompt,
}
