/*
 * HotkeyBinding stores one global shortcut as a Win32 virtual-key code plus four modifier flags,
 * and converts it both for hotkey registration and for display. A binding is assignable only with
 * a nonzero key and either at least one modifier or a standalone-allowed key, so a bare letter
 * such as A (0x41) is rejected. Matches compares keys and modifiers but ignores Enabled, so an
 * enabled and a disabled binding with the same keys match. The static defaults return PrintScreen,
 * F1 and F3 enabled without modifiers, and Ctrl+Alt+A disabled.
 */
using System.Text.Json.Serialization;

namespace BelbeRex.Models;

// 全局快捷键：Win32 虚拟键 + 修饰键（用于设置持久化与截图热键绑定）

/// <summary>快捷键绑定（Win32 虚拟键 + 修饰键，用于设置持久化与热键注册）。</summary>
public sealed class HotkeyBinding
{
    /// <summary>启用。</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Ctrl。</summary>
    public bool Ctrl { get; set; }
    /// <summary>Alt。</summary>
    public bool Alt { get; set; }
    /// <summary>Shift。</summary>
    public bool Shift { get; set; }
    /// <summary>Win。</summary>
    public bool Win { get; set; }
    /// <summary>虚拟键。</summary>
    public uint VirtualKey { get; set; }   // 0 = 未设置

    /// <summary>是否带修饰键。</summary>
    public bool HasModifier => Ctrl || Alt || Shift || Win;

    // 是否可作为绑定：带修饰键任意键，或无修饰键的安全键
    /// <summary>可分配。</summary>
    public bool IsAssignable => VirtualKey != 0 &&
        (HasModifier || IsStandaloneAllowed(VirtualKey));

    /// <summary>To修饰键Flags。</summary>
    public uint ToModifierFlags()
    {
        // The result combines the Win32 MOD_* bits and always sets MOD_NOREPEAT: Ctrl+Alt gives
        // 0x01 | 0x02 | 0x4000 = 0x4003, and a bare F1 gives 0x4000.
        uint m = 0;
        if (Alt) m |= 0x01;   // MOD_ALT
        if (Ctrl) m |= 0x02;   // MOD_CONTROL
        if (Shift) m |= 0x04;  // MOD_SHIFT
        if (Win) m |= 0x08;  // MOD_WIN
        m |= 0x4000;          // MOD_NOREPEAT，避免长按重复触发
        return m;
    }

    /// <summary>匹配。</summary>
    public bool Matches(HotkeyBinding? other)
        => other != null && Ctrl == other.Ctrl && Alt == other.Alt && Shift == other.Shift && Win == other.Win
           && VirtualKey == other.VirtualKey;

    /// <summary>Clone。</summary>
    public HotkeyBinding Clone() => new()
    {
        Enabled = Enabled,
        Ctrl = Ctrl,
        Alt = Alt,
        Shift = Shift,
        Win = Win,
        VirtualKey = VirtualKey
    };

    /// <summary>用于界面显示的快捷键文本。</summary>
    public string Describe()
    {
        // A zero key shows as unset even when modifier flags are on.
        if (VirtualKey == 0) return "未设置";
        var parts = new System.Collections.Generic.List<string>(5);
        if (Ctrl) parts.Add("Ctrl");
        if (Alt) parts.Add("Alt");
        if (Shift) parts.Add("Shift");
        if (Win) parts.Add("Win");
        // Modifiers always come first in the fixed order Ctrl, Alt, Shift, Win, then the key, so
        // Ctrl+Alt with 0x41 reads Ctrl + Alt + A.
        parts.Add(KeyName(VirtualKey));
        return string.Join(" + ", parts);
    }

    /// <summary>是否为可单独绑定的安全键。</summary>
    public static bool IsStandaloneAllowed(uint vk)
    {
        // 0x70 through 0x87 is the contiguous block of 24 function-key codes; any other key
        // without a modifier fails IsAssignable.
        if (vk >= 0x70 && vk <= 0x87) return true; // F1-F24
        if (vk == 0x13 || vk == 0x2C || vk == 0x2D || vk == 0x91) return true; // Pause / PrintScreen / Insert / ScrollLock
        return false;
    }

    private static string KeyName(uint vk)
    {
        // KeyInterop maps the Win32 code to a WPF Key so that the enum name can serve as the
        // fallback label.
        var key = System.Windows.Input.KeyInterop.KeyFromVirtualKey((int)vk);
        // Digits, numpad keys and a few others are remapped because their enum names would
        // otherwise print as D1, NumPad1 or Return; every other key shows its Key name as is.
        return key switch
        {
            System.Windows.Input.Key.D0 => "0",
            System.Windows.Input.Key.D1 => "1",
            System.Windows.Input.Key.D2 => "2",
            System.Windows.Input.Key.D3 => "3",
            System.Windows.Input.Key.D4 => "4",
            System.Windows.Input.Key.D5 => "5",
            System.Windows.Input.Key.D6 => "6",
            System.Windows.Input.Key.D7 => "7",
            System.Windows.Input.Key.D8 => "8",
            System.Windows.Input.Key.D9 => "9",
            System.Windows.Input.Key.NumPad0 => "Num0",
            System.Windows.Input.Key.NumPad1 => "Num1",
            System.Windows.Input.Key.NumPad2 => "Num2",
            System.Windows.Input.Key.NumPad3 => "Num3",
            System.Windows.Input.Key.NumPad4 => "Num4",
            System.Windows.Input.Key.NumPad5 => "Num5",
            System.Windows.Input.Key.NumPad6 => "Num6",
            System.Windows.Input.Key.NumPad7 => "Num7",
            System.Windows.Input.Key.NumPad8 => "Num8",
            System.Windows.Input.Key.NumPad9 => "Num9",
            System.Windows.Input.Key.PageDown => "PageDown",
            System.Windows.Input.Key.PageUp => "PageUp",
            System.Windows.Input.Key.Escape => "Esc",
            System.Windows.Input.Key.Space => "Space",
            System.Windows.Input.Key.PrintScreen => "PrintScreen",
            System.Windows.Input.Key.Back => "Backspace",
            System.Windows.Input.Key.Return => "Enter",
            System.Windows.Input.Key.CapsLock => "CapsLock",
            _ => key.ToString()
        };
    }

    /// <summary>PrintScreen 默认绑定。</summary>
    public static HotkeyBinding PrintScreenDefault() => new() { Enabled = true, VirtualKey = 0x2C };

    /// <summary>F1Default。</summary>
    public static HotkeyBinding F1Default() => new() { Enabled = true, VirtualKey = 0x70 };
    /// <summary>组合键A默认。</summary>
    public static HotkeyBinding CtrlAltADefault() => new() { Enabled = false, Ctrl = true, Alt = true, VirtualKey = 0x41 };
    /// <summary>F3默认。</summary>
    public static HotkeyBinding F3Default() => new() { Enabled = true, VirtualKey = 0x72 };
}
