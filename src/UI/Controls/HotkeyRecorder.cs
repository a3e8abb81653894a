/*
 * A text field that records a key combination: it shows the modifiers held, and when a
 * non-modifier key comes with at least one modifier it shows the whole combination and raises
 * HotkeyCaptured (RegisterHotKey modifiers, virtual key, label such as "Ctrl+Maj+Espace").
 */
using System.Windows.Controls;
using System.Windows.Input;
using VoxLocal.Native;

namespace VoxLocal.UI.Controls;

public sealed class HotkeyRecorder : TextBox
{
    public event Action<uint, uint, string>? HotkeyCaptured;

    public HotkeyRecorder()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        uint mods = 0;
        if (modifiers.HasFlag(ModifierKeys.Control)) mods |= Win32.MOD_CONTROL;
        if (modifiers.HasFlag(ModifierKeys.Alt)) mods |= Win32.MOD_ALT;
        if (modifiers.HasFlag(ModifierKeys.Shift)) mods |= Win32.MOD_SHIFT;
        if (modifiers.HasFlag(ModifierKeys.Windows)) mods |= Win32.MOD_WIN;
        var modifierOnly = key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin;
        var label = Label(mods, modifierOnly ? null : KeyName(key));
        Text = label;
        if (modifierOnly || mods == 0) return;
        HotkeyCaptured?.Invoke(mods, (uint)KeyInterop.VirtualKeyFromKey(key), label);
    }

    /// <summary>Le libellé affiché : « Ctrl+Alt+Maj+Win+Touche ».</summary>
    public static string Label(uint mods, string? key)
    {
        var parts = new List<string>();
        if ((mods & Win32.MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((mods & Win32.MOD_ALT) != 0) parts.Add("Alt");
        if ((mods & Win32.MOD_SHIFT) != 0) parts.Add("Maj");
        if ((mods & Win32.MOD_WIN) != 0) parts.Add("Win");
        if (key is not null) parts.Add(key);
        return string.Join("+", parts);
    }

    private static string KeyName(Key key) => key switch
    {
        Key.Space => "Espace",
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
        _ => key.ToString(),
    };
}
