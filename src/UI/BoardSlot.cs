/*
 * Computes each board slot's rendering from three drag flags. Each setter stores its flag through
 * Set, which raises a notification for the flag and for each computed opacity, ring or margin
 * property that reads it, so bound views re-read them. Lanes group slots under a colour, label
 * texts and a frozen dot brush.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using VoxLocal.Models;

namespace VoxLocal.UI;

/// <summary>Une case du plateau — soit un favori, soit une case vide à viser.</summary>
/// <remarks>
/// Tout ce qui décrit le rendu est calculé ici, pas dans le XAML.
/// </remarks>
public sealed class BoardSlot : INotifyPropertyChanged
{
    private bool _dragActive;
    private bool _isOver;
    private bool _isSource;

    /// <summary>Position dans la grille.</summary>
    public int Index { get; init; }

    /// <summary>Null : la case est vide, et c'est elle qui s'allume au survol.</summary>
    public FavoriteEntry? Entry { get; init; }

    public bool IsEmpty => Entry == null;
    public bool IsFilled => Entry != null;

    /// <summary>
    /// Each setter lists the computed properties whose formula reads that flag. A new derived
    /// property must be added to these lists, or its binding will not refresh.
    /// </summary>
    public bool DragActive { get => _dragActive; set => Set(ref _dragActive, value, nameof(DragActive), nameof(EmptyOpacity), nameof(HintOpacity), nameof(RingOpacity), nameof(RingVisible)); }
    public bool IsOver     { get => _isOver;     set => Set(ref _isOver, value, nameof(IsOver), nameof(EmptyOpacity), nameof(HintOpacity), nameof(RingOpacity), nameof(RingVisible), nameof(SlotMargin)); }
    public bool IsSource   { get => _isSource;   set => Set(ref _isSource, value, nameof(IsSource), nameof(CardOpacity), nameof(RingOpacity), nameof(RingVisible), nameof(SlotMargin)); }

    /// <summary>
    /// SearchOpacity is init-only, so only a change to IsSource can alter this value and needs to
    /// be notified.
    /// </summary>
    public double CardOpacity  => IsSource ? 0.32 : SearchOpacity;
    public double EmptyOpacity => IsOver ? 1.0 : DragActive ? 0.75 : 0.45;
    public double HintOpacity  => IsOver ? 1.0 : DragActive ? 0.7 : 0;
    /// <summary>
    /// Hover takes priority over drag: a hovered slot that is not the source gets 0.85, and an
    /// empty slot during a drag gets 0.3. A hovered source slot never gets the 0.85 ring.
    /// </summary>
    public double RingOpacity  => IsOver && !IsSource ? 0.85 : DragActive && IsEmpty ? 0.3 : 0;
    public bool RingVisible    => RingOpacity > 0;

    /// <summary>
    /// Au survol, la case s'agrandit de 5 px de chaque côté.
    /// </summary>
    public Thickness SlotMargin => IsOver && !IsSource ? new Thickness(-5, -5, 11, 11) : new Thickness(0, 0, 16, 16);

    public double SearchOpacity { get; init; } = 1.0;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set(ref bool champ, bool valeur, string nom, params string[] derives)
    {
        // Setting a flag to its current value returns early, so no events are raised.
        if (champ == valeur) return;
        champ = valeur;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));
        foreach (var derive in derives)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(derive));
    }
}

/// <summary>Une ligne du plateau : un nom, une couleur, ses cases.</summary>
public sealed class BoardLane
{
    public string Name { get; init; } = "";
    public System.Windows.Media.Color Dot { get; init; }
    public string Hint { get; init; } = "";
    public string Count { get; init; } = "";
    public IReadOnlyList<BoardSlot> Slots { get; init; } = Array.Empty<BoardSlot>();

    public System.Windows.Media.Brush DotBrush
    {
        get
        {
            // Each read builds a new brush, and freezing makes it read-only.
            var brosse = new System.Windows.Media.SolidColorBrush(Dot);
            brosse.Freeze();
            return brosse;
        }
    }

    public System.Windows.Media.Color DotGlow => Dot;
}
