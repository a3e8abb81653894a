namespace VoxLocal.Core;

/// <summary>Ce que le parcours doit savoir de l'appli pour choisir son prochain écran.</summary>
/// <param name="ModelePret">Le modèle de cette machine est là.</param>
/// <param name="RaccourciEnConflit">Le raccourci par défaut n'a pas pu s'enregistrer.</param>
/// <param name="IaConfiguree">L'IA est configurée.</param>
/// <param name="RetoucheActive">La retouche par l'IA est active.</param>
public readonly record struct OnboardingState(
    bool ModelePret,
    bool RaccourciEnConflit,
    bool IaConfiguree,
    bool RetoucheActive = false);
