namespace VoxLocal.UI.Glass;

/// <summary>Thème réglé (Appearance.Theme) : suivre Windows, clair ou sombre.</summary>
public enum ThemeMode { Auto, Light, Dark }

/// <summary>Effets de verre réglés (Appearance.GlassEffects).</summary>
public enum GlassMode { Auto, Always, Never }

/// <summary>Épaisseur du matériau d'une <see cref="GlassSurface"/>.</summary>
public enum GlassDensity { Thin, Thick }
