namespace VoxLocal.UI;

/// Entrée de sélection de marque (identifiant, libellé, marque).
public sealed record BrandChoice(string Id, string Label, ProviderBrand Brand);
