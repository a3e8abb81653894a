namespace VoxLocal.Core;

/// <summary>Une carte de choix d'IA du parcours — le choix, son fournisseur, son préréglage, ses libellés.</summary>
/// <param name="Choix">Le choix que la carte représente.</param>
/// <param name="Provider">Le fournisseur associé.</param>
/// <param name="Preset">Le préréglage associé.</param>
/// <param name="CleDuNom">La clé de ressource du nom.</param>
/// <param name="CleDeLaDescription">Idem pour la description.</param>
public readonly record struct CarteIa(
    ChoixIa Choix,
    string Provider,
    string Preset,
    string CleDuNom,
    string CleDeLaDescription);
