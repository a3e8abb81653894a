/*
 * Shows the pinned snippets as a full-monitor board of lanes, four slots per lane. Refresh
 * rebuilds the board from FavoritesService.All whenever the search text changes or the service
 * raises Changed. It produces BoardLane and BoardSlot objects for the XAML templates, keeps every
 * slot in _slots for the drag handlers, and keeps the first matching slot in _best for Enter. A
 * left press records the card; moving past the system threshold starts DragDrop with the entry id,
 * a drop on a slot calls Move, and a plain release inserts the snippet. Inserting closes the
 * window first, then types the text into the captured target, or copies it to the clipboard when
 * there is none.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using VoxLocal.Core;
using VoxLocal.Models;
using VoxLocal.Native;
using VoxLocal.Resources;
using VoxLocal.Services;
using VoxLocal.UI.Glass;

namespace VoxLocal.UI;

/// <summary>
/// Grille des favoris épinglés — « Rivière & lueur » : réorganiser un favori, c'est
/// déplacer une carte. La recherche laisse chaque carte à sa place, celles hors filtre à 24 %.
/// La fenêtre pose le flou d'arrière-plan Windows, sinon un fond opaque.
/// </summary>
public partial class FavoritesWindow : Window
{
    /// <summary>Roue conique : orange → rose → violet → bleu → émeraude.</summary>
    public static System.Windows.Media.ImageSource RingWheel { get; } = Glass.ConicWheel.Get(
        Glass.ColorEx.Hex("#FF7A3D"), Glass.ColorEx.Hex("#F0447A"), Glass.ColorEx.Hex("#7C5CFF"),
        Glass.ColorEx.Hex("#2EA6FF"), Glass.ColorEx.Hex("#2FD9A0"));

    /// <summary>Cases par couloir.</summary>
    private const int PerLane = 4;

    /// <summary>
    /// Les cinq couloirs de la rivière : clé du nom, clé de l'indice, couleur de la pastille.
    /// </summary>
    private static readonly (string Nom, string Indice, System.Windows.Media.Color Pastille)[] Lanes =
    {
        ("Favoris_Couloir1_Nom", "Favoris_Couloir1_Indice", Glass.ColorEx.Hex("#7C5CFF")),
        ("Favoris_Couloir2_Nom", "Favoris_Couloir2_Indice", Glass.ColorEx.Hex("#2EA6FF")),
        ("Favoris_Couloir3_Nom", "Favoris_Couloir3_Indice", Glass.ColorEx.Hex("#2FD9A0")),
        ("Favoris_Couloir4_Nom", "Favoris_Couloir4_Indice", Glass.ColorEx.Hex("#FFB03D")),
        ("Favoris_Couloir5_Nom", "Favoris_Couloir5_Indice", Glass.ColorEx.Hex("#F0447A")),
    };

    private readonly Logger _log;
    private readonly SettingsService _settings;
    private readonly FavoritesService _favorites;
    private readonly TextInjector _injector;
    /// <summary>
    /// Handle of the window that receives injected text; zero means no target, and InsertAsync then
    /// only copies to the clipboard.
    /// </summary>
    private readonly nint _target;
    /// <summary>
    /// Optional callback for messages raised after the window has closed (insert outcomes);
    /// messages shown while the board is open use the toast instead.
    /// </summary>
    private readonly Action<string>? _notify;
    private readonly System.Windows.Threading.DispatcherTimer _toastTimer;
    /// <summary>
    /// Every slot of the current board in ascending index order, replaced by each Refresh; the drag
    /// handlers walk it to set and clear the highlight flags.
    /// </summary>
    private List<BoardSlot> _slots = new();
    /// <summary>Première carte correspondant à la recherche, insérée par Entrée.</summary>
    private BoardSlot? _best;
    /// <summary>
    /// Set on first activation; until then a deactivation does not close the window.
    /// </summary>
    private bool _activated;
    /// <summary>
    /// Set in OnClosing so a deactivation raised during closing does not call Close again.
    /// </summary>
    private bool _closing;
    /// <summary>Teinte du flou d'arrière-plan (alpha 0x14, couleur du plateau).</summary>
    private const uint BlurTint = 0x140F0C0B;

    /// <summary>
    /// Filled slot under a left press that has not yet passed the drag threshold; cleared on each
    /// press and when a drag starts.
    /// </summary>
    private BoardSlot? _pressed;
    private System.Windows.Point _pressedAt;
    /// <summary>
    /// Slot being dragged; it stays non-null after DoDragDrop returns until OnCardsClick or the
    /// next press clears it.
    /// </summary>
    private BoardSlot? _dragged;
    /// <summary>
    /// Offset from the top-left of the pressed card (CardElementOf) to the press point, in
    /// window coordinates. A press at (300,220) on an element at (260,200) gives (40,20), so a
    /// pointer at (500,400) puts the ghost at (460,380).
    /// </summary>
    private System.Windows.Vector _grabOffset;

    public FavoritesWindow(Logger log, SettingsService settings, FavoritesService favorites, TextInjector injector, nint target, Action<string>? notify = null)
    {
        // Must run first, because Refresh reads SearchBox and fills Board, CountText and the other
        // named elements.
        InitializeComponent();
        _log = log;
        _settings = settings;
        _favorites = favorites;
        _injector = injector;
        _target = target;
        _notify = notify;
        _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.2) };
        // The tick stops the timer, so the toast hides once per ShowToast.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            Toast.Visibility = Visibility.Collapsed;
        };
        // Removed in OnClosed; otherwise the service would keep calling Refresh on a closed
        // window.
        _favorites.Changed += OnFavoritesChanged;
        // Builds the board before the window is shown; the search box is still empty, so every
        // card starts at full opacity.
        Refresh();
        // Focus is requested on Loaded, once the search box is part of a live visual tree.
        Loaded += (_, _) => SearchBox.Focus();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        nint hwnd = new WindowInteropHelper(this).Handle;
        // Without a handle, neither MoveWindow nor the blur can apply, so the window keeps its
        // XAML size and transparent background.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }
        // La fenêtre couvre le moniteur où se trouve le curseur.
        if (Win32.GetCursorPos(out Win32.POINT cursor))
        {
            foreach (MonitorInfo.RECT rect in MonitorInfo.GetMonitorRects())
            {
                // Half-open bounds: a cursor exactly on Right or Bottom belongs to the next
                // monitor. The first match wins; if none matches, the window keeps its default
                // placement.
                if (cursor.X >= rect.Left && cursor.X < rect.Right && cursor.Y >= rect.Top && cursor.Y < rect.Bottom)
                {
                    // A monitor spanning (1920,0)–(3840,1080) gives a 1920×1080 window placed at x
                    // = 1920.
                    Win32.MoveWindow(hwnd, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, true);
                    break;
                }
            }
        }
        bool blurred = WindowBackdrop.TryApplyBlurBehind(this, BlurTint);
        // With the blur in place, the root gets the mostly transparent ScrimBoard so the blur
        // shows through; otherwise it gets the opaque gradient.
        Root.Background = blurred ? ScrimBoard() : OpaqueBoard();
        if (!blurred)
        {
            _log.Info("Flou d'arrière-plan refusé — plateau sur fond opaque.");
        }
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        // Queues a repaint of the root at ApplicationIdle, after the first frame has rendered.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => Root.InvalidateVisual()));
    }

    /// <summary>
    /// Radial gradient centred near the top-left (18 %, 8 %), from dark grey to near black.
    /// </summary>
    private static RadialGradientBrush OpaqueBoard() => new RadialGradientBrush
    {
        Center = new System.Windows.Point(0.18, 0.08),
        GradientOrigin = new System.Windows.Point(0.18, 0.08),
        RadiusX = 1.2,
        RadiusY = 0.9,
        GradientStops = new GradientStopCollection
        {
            new GradientStop(System.Windows.Media.Color.FromRgb(22, 24, 29), 0.0),
            new GradientStop(System.Windows.Media.Color.FromRgb(11, 12, 15), 0.55),
            new GradientStop(System.Windows.Media.Color.FromRgb(7, 8, 10), 1.0),
        },
    };

    /// <summary>
    /// Same geometry and colours as OpaqueBoard but with alpha 26, 33 and 41 out of 255 (about 10 %
    /// to 16 %), so the blurred backdrop stays visible.
    /// </summary>
    private static RadialGradientBrush ScrimBoard() => new RadialGradientBrush
    {
        Center = new System.Windows.Point(0.18, 0.08),
        GradientOrigin = new System.Windows.Point(0.18, 0.08),
        RadiusX = 1.2,
        RadiusY = 0.9,
        GradientStops = new GradientStopCollection
        {
            new GradientStop(System.Windows.Media.Color.FromArgb(26, 22, 24, 29), 0.0),
            new GradientStop(System.Windows.Media.Color.FromArgb(33, 11, 12, 15), 0.55),
            new GradientStop(System.Windows.Media.Color.FromArgb(41, 7, 8, 10), 1.0),
        },
    };

    /// <summary>Prend le premier plan : relâche Alt, puis active la fenêtre et la recherche.</summary>
    public void ClaimForeground()
    {
        nint hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }
        // A single key-up for virtual key 18 (Alt); the count 1u must match the array length, and
        // SendInput expects the marshalled INPUT size.
        Win32.INPUT[] inputs = { Win32.KeyUp(18) };
        Win32.SendInput(1u, inputs, Marshal.SizeOf<Win32.INPUT>());
        // Raises the window at the Win32 level and through WPF, then sets both logical and
        // keyboard focus on the search box.
        Win32.SetForegroundWindow(hwnd);
        Activate();
        SearchBox.Focus();
        Keyboard.Focus(SearchBox);
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        _activated = true;
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Clicking outside or switching application closes the board, but only once it has been
        // active and while it is not already closing.
        if (_activated && !_closing)
        {
            Close();
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Set before the base call, so a deactivation raised during closing already sees it.
        _closing = true;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _toastTimer.Stop();
        _favorites.Changed -= OnFavoritesChanged;
        base.OnClosed(e);
    }

    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Handled in the tunnelling phase, so Escape closes the window whatever element has focus,
        // the search box included.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    private void OnFavoritesChanged()
    {
        // Refresh touches controls, so when Changed arrives on another thread the call is queued
        // to the dispatcher instead.
        if (Dispatcher.CheckAccess())
        {
            Refresh();
            return;
        }
        Dispatcher.BeginInvoke(new Action(Refresh));
    }

    /// <summary>
    /// Rebuilds every lane and slot and replaces Board.ItemsSource, so drag flags set on the old
    /// slots are discarded.
    /// </summary>
    private void Refresh()
    {
        IReadOnlyList<FavoriteEntry> all = _favorites.All;
        string query = SearchBox.Text;
        // A query made only of spaces counts as no search for dimming and counting. The hint and
        // clear button still use query.Length, so "  " hides the hint without dimming anything.
        bool searching = query.Trim().Length > 0;

        var bySlot = new Dictionary<int, FavoriteEntry>();
        // Entries with a negative Slot stay off the board but still count in all.Count; if two
        // entries share a slot, the later one in All wins.
        foreach (var entry in all.Where(e => e.Slot >= 0))
        {
            bySlot[entry.Slot] = entry;
        }
        // One past the highest occupied index, not the number of entries: slots 0 and 9 give used
        // = 10.
        int used = bySlot.Count == 0 ? 0 : bySlot.Keys.Max() + 1;
        // Enough lanes for the used slots plus one spare, and never fewer than five. used = 10
        // gives 3 + 1 = 4, so 5 lanes; used = 20 gives 5 + 1 = 6, so an empty lane always follows
        // the last occupied one.
        int laneCount = Math.Max(Lanes.Length, (used + PerLane - 1) / PerLane + 1);
        var lanes = new List<BoardLane>(laneCount);
        int matches = 0;
        // Reset before the loop, so neither field points into the previous board.
        _best = null;
        _slots = new List<BoardSlot>(laneCount * PerLane);

        for (int lane = 0; lane < laneCount; lane++)
        {
            var slots = new List<BoardSlot>(PerLane);
            int filled = 0;
            for (int i = 0; i < PerLane; i++)
            {
                int index = lane * PerLane + i;
                bySlot.TryGetValue(index, out FavoriteEntry? entry);
                if (entry != null)
                {
                    filled++;
                }
                // Empty slots never match; with no search, every filled slot matches.
                bool match = entry != null && (!searching || FavoritesService.Matches(entry, query));
                if (match)
                {
                    matches++;
                }
                // Opacity is 1 with no search and for matches. It is 0.24 for non-matching cards
                // and, while searching, for empty slots too.
                var slot = new BoardSlot { Index = index, Entry = entry, SearchOpacity = !searching || match ? 1.0 : 0.24 };
                // Slots are visited in index order, so _best is the lowest-index match, which
                // Enter inserts.
                if (match && _best == null)
                {
                    _best = slot;
                }
                slots.Add(slot);
                _slots.Add(slot);
            }

            string name;
            string hint;
            System.Windows.Media.Color dot;
            // Lanes past the fifth get a numbered name, no hint, and reuse the five dot colours in
            // turn: lane index 5 shows number 6 with lane 0's colour.
            if (lane >= Lanes.Length)
            {
                name = Loc.F("Favoris_Couloir_Rangee_Format", lane + 1);
                hint = "";
                dot = Lanes[lane % Lanes.Length].Pastille;
            }
            else
            {
                name = Loc.T(Lanes[lane].Nom);
                hint = Loc.T(Lanes[lane].Indice);
                dot = Lanes[lane].Pastille;
            }
            lanes.Add(new BoardLane
            {
                Name = name,
                Hint = hint,
                Dot = dot,
                Count = filled.ToString(CultureInfo.CurrentCulture) + " / " + PerLane.ToString(CultureInfo.CurrentCulture),
                Slots = slots,
            });
        }

        // A new list makes the ItemsControl regenerate every lane and card container from the
        // templates.
        Board.ItemsSource = lanes;
        SearchHint.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchClear.Visibility = query.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // While searching, reports the number of matches (none, one, or a formatted count);
        // otherwise reports the total number of entries, left blank when there are none.
        CountText.Text = searching
            ? matches switch
            {
                0 => Loc.T("Favoris_Compte_AucunResultat"),
                1 => Loc.T("Favoris_Compte_UnResultat"),
                _ => Loc.F("Favoris_Compte_Resultats_Format", matches),
            }
            : all.Count switch
            {
                0 => "",
                1 => Loc.T("Favoris_Compte_UnFavori"),
                _ => Loc.F("Favoris_Compte_Favoris_Format", all.Count),
            };
        // Shows the empty card with the pin-clipboard button only when the service has no entries
        // at all, including entries with negative slots.
        EmptyCard.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = Loc.T("Favoris_Vide_Message");
    }

    /// <summary>
    /// Each keystroke rebuilds the whole board.
    /// </summary>
    private void OnSearchChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Refresh();

    private void OnClearSearchClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clearing raises TextChanged, which refreshes the board and swaps the clear button back
        // for the hint.
        SearchBox.Clear();
        SearchBox.Focus();
    }

    private void OnSearchKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }
        e.Handled = true;
        // The task is discarded, so the handler returns at once; with no match, nothing happens.
        _ = InsertSelectedAsync();
    }

    /// <summary>L'élément du tableau porteur d'une case, remonté depuis la source d'un geste
    /// dans l'arbre visuel (nul hors d'une case).</summary>
    private static System.Windows.FrameworkElement? SlotElementFrom(object source)
    {
        // Walks up to the first framework element whose DataContext is a BoardSlot. Because
        // DataContext is inherited, this can be an inner part of the card template, such as its
        // text, rather than the Card border itself.
        var node = source as DependencyObject;
        while (node != null)
        {
            if (node is System.Windows.FrameworkElement fe && fe.DataContext is BoardSlot)
            {
                return fe;
            }
            // Non-visual nodes such as text content elements are walked through the logical tree,
            // because VisualTreeHelper.GetParent accepts only Visual or Visual3D.
            node = node is Visual || node is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    private static BoardSlot? SlotFrom(object source) => SlotElementFrom(source)?.DataContext as BoardSlot;

    private void OnCardsClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_dragged != null)
        {
            // Le glisser vient de se terminer : le lâché ne doit pas coller le favori.
            _dragged = null;
            return;
        }
        // A release on an empty slot or outside every slot does nothing.
        var slot = SlotFrom(e.OriginalSource);
        if (slot?.Entry is { } entry)
        {
            // Fire-and-forget: InsertAsync closes the window before its first await.
            _ = InsertAsync(entry);
        }
    }

    /// <summary>On mémorise l'emplacement du geste, sans lancer le glisser — un clic reste un clic.</summary>
    private void OnCardsMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each press resets both fields, so state from an earlier gesture does not carry over.
        _pressed = null;
        _dragged = null;
        System.Windows.FrameworkElement? carte = SlotElementFrom(e.OriginalSource);
        if (carte == null)
        {
            return;
        }
        if (carte.DataContext is not BoardSlot slot || !slot.IsFilled)
        {
            // Creux vide : rien à glisser.
            return;
        }
        _pressed = slot;
        _pressedAt = e.GetPosition(this);
        // Both the press point and the offset are in window coordinates, matching
        // e.GetPosition(this) in the move and drag-over handlers.
        // The offset is taken from the whole card, the element the ghost is drawn from, even when
        // the press lands on its text.
        _grabOffset = _pressedAt - (CardElementOf(slot) ?? carte).TranslatePoint(new System.Windows.Point(0, 0), this);
    }

    /// <summary>Au-delà du seuil système, lance le glisser-déposer de la carte saisie, avec son fantôme.</summary>
    private void OnCardsMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_pressed == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            return;
        }
        var at = e.GetPosition(this);
        // With a threshold of 4, a move of (3,3) stays a click, while (5,0) starts the drag.
        if (Math.Abs(at.X - _pressedAt.X) < System.Windows.SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(at.Y - _pressedAt.Y) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        var slot = _pressed;
        // Cleared so that later moves during the same press cannot start a second drag.
        _pressed = null;
        _dragged = slot;
        ShowGhost(slot, at);
        // All slots switch to drag styling, and the source card is dimmed through its IsSource
        // trigger.
        foreach (var s in _slots)
        {
            s.DragActive = true;
        }
        slot.IsSource = true;
        try
        {
            // DoDragDrop blocks until a drop or a cancel while still dispatching events, so
            // OnSlotDragOver and OnSlotDrop run inside this call. Entry is non-null because only
            // filled slots are stored in _pressed.
            DragDrop.DoDragDrop(Board, slot.Entry!.Id, DragDropEffects.Move);
        }
        finally
        {
            // Resets the ghost and flags however the drag ends; after a drop, EndDrag has already
            // run, and running it again only sets the same values.
            EndDrag();
        }
    }

    /// <summary>Instantané de la carte saisie, posé sous le curseur.</summary>
    private void ShowGhost(BoardSlot slot, System.Windows.Point at)
    {
        System.Windows.FrameworkElement? carte = CardElementOf(slot);
        // A card that has not been laid out gets no ghost, and the drag proceeds without it.
        if (carte == null || carte.ActualWidth <= 0 || carte.ActualHeight <= 0)
        {
            return;
        }
        // Renders at the monitor's DPI: a 248×160 card at 150 % becomes a 372×240-pixel bitmap at
        // 144 DPI, still drawn at 248×160 units.
        double dpi = VisualTreeHelper.GetDpi(carte).DpiScaleX;
        var rendu = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(carte.ActualWidth * dpi), (int)Math.Ceiling(carte.ActualHeight * dpi),
            96.0 * dpi, 96.0 * dpi, System.Windows.Media.PixelFormats.Pbgra32);
        rendu.Render(carte);
        rendu.Freeze();
        Ghost.Width = carte.ActualWidth;
        Ghost.Height = carte.ActualHeight;
        // The 6° tilt set in the markup turns around the ghost's centre.
        GhostTilt.CenterX = carte.ActualWidth / 2;
        GhostTilt.CenterY = carte.ActualHeight / 2;
        Ghost.Fill = new System.Windows.Media.ImageBrush(rendu) { Stretch = System.Windows.Media.Stretch.Fill };
        Ghost.Visibility = Visibility.Visible;
        MoveGhost(at);
    }

    private void MoveGhost(System.Windows.Point at)
    {
        // Keeps the grab point under the pointer.
        Canvas.SetLeft(Ghost, at.X - _grabOffset.X);
        Canvas.SetTop(Ghost, at.Y - _grabOffset.Y);
    }

    /// <summary>Fin du glisser : le fantôme s'efface, les cases reviennent à leur état de repos.</summary>
    private void EndDrag()
    {
        Ghost.Visibility = Visibility.Collapsed;
        // Dropping the fill releases the rendered bitmap.
        Ghost.Fill = null;
        foreach (var s in _slots)
        {
            s.DragActive = false;
            s.IsOver = false;
            s.IsSource = false;
        }
    }

    /// <summary>
    /// Depth-first search of the whole board for the Border named Card bound to this slot; returns
    /// null when no container has been generated yet.
    /// </summary>
    private System.Windows.FrameworkElement? CardElementOf(BoardSlot slot)
    {
        foreach (var element in Descendants(Board))
        {
            if (ReferenceEquals(element.DataContext, slot) && element.Name == "Card")
            {
                return element;
            }
        }
        return null;
    }

    /// <summary>
    /// Lazy, recursive pre-order enumeration; non-framework visuals are skipped, but their children
    /// are still visited.
    /// </summary>
    private static IEnumerable<System.Windows.FrameworkElement> Descendants(DependencyObject racine)
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(racine); i < n; i++)
        {
            DependencyObject enfant = VisualTreeHelper.GetChild(racine, i);
            if (enfant is System.Windows.FrameworkElement fe)
            {
                yield return fe;
            }
            foreach (var petit in Descendants(enfant))
            {
                yield return petit;
            }
        }
    }

    private void OnSlotDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // The effect depends only on string data being present, not on where the drag started.
        e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.StringFormat)
            ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
        // Le fantôme suit le curseur pendant tout le glisser.
        MoveGhost(e.GetPosition(this));
        // Surbrillance de la seule case survolée.
        var slot = SlotFrom(e.OriginalSource);
        foreach (var s in _slots)
        {
            // Highlights at most one slot; between slots, slot is null and every highlight clears.
            s.IsOver = ReferenceEquals(s, slot);
        }
    }

    private void OnSlotDrop(object sender, System.Windows.DragEventArgs e)
    {
        // Drops without string data or outside any slot are left unhandled and change nothing; the
        // finally in OnCardsMouseMove still resets the board.
        if (e.Data.GetData(System.Windows.DataFormats.StringFormat) is not string id)
        {
            return;
        }
        var slot = SlotFrom(e.OriginalSource);
        if (slot == null)
        {
            return;
        }
        e.Handled = true;
        EndDrag();
        // The target index can be an empty slot, including one in the spare lane.
        _favorites.Move(id, slot.Index);
    }

    private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) => Close();

    private Task InsertSelectedAsync() => _best?.Entry is { } entry ? InsertAsync(entry) : Task.CompletedTask;

    private async Task InsertAsync(FavoriteEntry entry)
    {
        // The use is recorded and the window closed before anything is typed; the log keeps only
        // the length of the text.
        _favorites.MarkUsed(entry.Id);
        _log.Info($"Favori inséré ({entry.Text.Length} caractères).");
        Close();
        // With no target, the text is only copied, and the notice goes through _notify because the
        // window is already closed.
        if (_target == IntPtr.Zero)
        {
            await _injector.CopyToClipboardAsync(entry.Text, CancellationToken.None);
            _notify?.Invoke(Loc.T("Favoris_Toast_AucuneCible"));
            return;
        }
        // PreserveClipboard is read from the current settings at insert time.
        InjectionReport report = await _injector.InjectAsync(entry.Text, _target, _settings.Current.Behavior.PreserveClipboard, ForegroundPolicy.Reactivate, CancellationToken.None);
        if (report.UserNotice != null)
        {
            _notify?.Invoke(report.UserNotice);
        }
    }

    // ─── Actions locales de la carte.
    private async void OnCopyClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var entry = Find(sender);
        if (entry == null)
        {
            return;
        }
        // The toast reports whether the clipboard copy succeeded.
        bool ok = await _injector.CopyToClipboardAsync(entry.Text, CancellationToken.None);
        ShowToast(ok ? Loc.T("Favoris_Toast_TexteCopie")
                     : Loc.T("Favoris_Toast_PressePapiersInaccessible"));
    }

    private void OnUnpinClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var entry = Find(sender);
        if (entry == null)
        {
            return;
        }
        // Maps Removed and NotRemoved to their messages; NotRemoved includes the label of the last
        // save, and any other outcome gets the vanished message.
        string message = _favorites.Remove(entry.Id) switch
        {
            RemoveOutcome.Removed => Loc.T("Favoris_Toast_Retire"),
            RemoveOutcome.NotRemoved => Loc.F("Favoris_Toast_Conserve_Format", _favorites.LastSave.Label),
            _ => Loc.T("Favoris_Toast_Disparu"),
        };
        ShowToast(message);
    }

    // Épingle le texte actuel du presse‑papiers.
    private void OnPinClipboardClick(object sender, System.Windows.RoutedEventArgs e)
    {
        string? text = null;
        // Presse‑papiers occupé : trois essais, 20 ms d'écart.
        for (int attempt = 0; attempt < 3 && text == null; attempt++)
        {
            try
            {
                // A clipboard without text yields an empty string, which ends the loop and is
                // passed to Pin. text stays null only while every attempt throws, and three
                // failures cost about 60 ms.
                text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : string.Empty;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                Thread.Sleep(20);
            }
        }
        if (text == null)
        {
            ShowToast(Loc.T("Favoris_Toast_PressePapiersInaccessible"));
            return;
        }
        PinOutcome outcome = _favorites.Pin(text);
        string message = outcome switch
        {
            PinOutcome.Pinned => Loc.T("Favoris_Toast_Epingle"),
            PinOutcome.PinnedNotSaved => Loc.F("Favoris_Toast_EpingleSession_Format", _favorites.LastSave.Label),
            PinOutcome.AlreadyPinned => Loc.T("Favoris_Toast_DejaEpingle"),
            PinOutcome.Full => Loc.F("Favoris_Toast_Pleins_Format", FavoritesService.MaxEntries),
            _ => Loc.T("Favoris_Toast_RienACopier"),
        };
        ShowToast(message);
    }

    /// <summary>Résout la carte cliquée (le Tag du bouton porte l'id).</summary>
    private FavoriteEntry? Find(object sender)
    {
        // The button's Tag holds the id; a sender without a string Tag, or an id no longer in All,
        // gives null.
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not string id)
        {
            return null;
        }
        foreach (var entry in _favorites.All)
        {
            // Ordinal comparison: ids must be identical character for character.
            if (string.Equals(entry.Id, id, StringComparison.Ordinal))
            {
                return entry;
            }
        }
        return null;
    }

    private void ShowToast(string message)
    {
        ToastText.Text = message;
        Toast.Visibility = Visibility.Visible;
        // Stop then Start restarts the interval, so each message gets a full 2.2 s even if a toast
        // was already showing.
        _toastTimer.Stop();
        _toastTimer.Start();
    }
}
