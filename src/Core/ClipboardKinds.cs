/*
 * The verdicts of the clipboard, selection capture and text injection rules.
 */
namespace VoxLocal.Core;

/// <summary>
/// Inconnue is the zero member, so an unset field or default value reads as Inconnue.
/// </summary>
public enum ClipboardFreshness { Inconnue, Absent, Fraiche, Ancienne }

public enum ClipboardImageStatus { Aucune, Jointe, Illisible, Demesuree, TropLourde, Instable }

public enum ClipboardImageSizing { Inchangee, Reduite, Demesuree, Invalide }

public enum AttachmentPlanKind { Aucun, Utilise, UtiliseAvecAvertissement, Avertissement }

/// <summary>
/// Ok is the zero member, so a default value reads as success; InjectionOutcome's
/// ClipboardUnavailable is a separate member of another type.
/// </summary>
public enum SelectionCaptureStatus { Ok, NothingSelected, NonTextual, TooLong, ConsoleRefused, ClipboardUnavailable }

public enum SelectionDeliveryMode { Inject, Bubble }

public enum ForegroundPolicy { RequireForeground, Reactivate }

public enum InjectionOutcome { Injected, Canceled, TargetLost, ClipboardUnavailable }

public enum PowerTransition { Ignored, Suspending, Resumed }
