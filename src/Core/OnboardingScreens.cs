/*
 * The onboarding's screens, gestures, choices and verdicts. The first seven screens are in the
 * order of the persisted step (0 to 6); Attente and ConflitTouche are detours that persist as the
 * step they stand in for.
 */
namespace VoxLocal.Core;

public enum OnboardingScreen { Bonjour, Micro, Touche, Dictee, Ia, Gestes, Pret, Attente, ConflitTouche }

public enum OnboardingGesture { Dicter, Retoucher }

public enum StartupRouteKind { Normal, Parcours, Telechargement }

public enum ChoixIa { Claude, ChatGpt, PlusTard }

public enum IaVerdict { CleRetenue, CleVide, EchecDEcriture, EchecDuSecret, PlusTard }

public enum FinVerdict { Termine, EnAttente, EchecDEcriture }

public enum EssaiVerdict { EnAttente, Concluant }

public enum EssaiEtape { MoteurEnChargement, PretAAppuyer, Ecoute, Resultat }

public enum GesteDEssai { Rien, Demarrer, Arreter }

public enum TelechargementEtat { EnAttente, EnCours, Reussi, Echoue }

/// <summary>Starts the trial dictation; false with a message when it cannot start.</summary>
public delegate bool DemarrageDEssai(ArgumentsDEssai arguments, out string erreur);

/// <summary>Registers a hotkey with the system; false with the refusal when it cannot.</summary>
public delegate bool EssaiDEnregistrement(uint modificateurs, uint toucheVirtuelle, out string erreur);

/// <summary>Installs the speech model; the onboarding's download screen runs it.</summary>
public delegate Task<VoxLocal.Services.ModelInstallResult> InstallationDuModele(
    IProgress<string> phase, IProgress<double> pourcentage, CancellationToken jeton);
