/*
 * Checks HotkeyBinding's rules: which key and modifier combinations may be assigned, when two
 * bindings clash, and the modifier flags passed to Win32 hotkey registration. Key numbers are
 * Windows virtual-key codes.
 */
using BelbeRex.Models;
using Xunit;

namespace BelbeRex.Tests;

// The settings window records hotkeys through these rules. SettingsStore's normalising is not
// tested here: every Load/Save reaches Application.GetResourceStream (PresentationFramework).
public class SettingsTests
{
    [Fact]
    public void DefaultHotkeysAreAssignableAndDoNotConflict()
    {
        HotkeyBinding[] defaults = { HotkeyBinding.F1Default(), HotkeyBinding.CtrlAltADefault(), HotkeyBinding.F3Default() };

        Assert.All(defaults, binding => Assert.True(binding.IsAssignable));
        for (int i = 0; i < defaults.Length; i++)
        {
            for (int j = 0; j < defaults.Length; j++)
            {
                // Matches must hold for each binding against itself and fail between any two
                // different defaults.
                Assert.Equal(i == j, defaults[i].Matches(defaults[j]));
            }
        }
    }

    [Fact]
    public void KeysWithoutModifierMustBeStandaloneKeys()
    {
        // A letter needs a modifier while a standalone key such as PrintScreen may stand alone;
        // 0x88, the code after F24, is not allowed alone, and a binding with modifiers but no key
        // is not assignable.
        Assert.False(new HotkeyBinding { VirtualKey = 0x41 }.IsAssignable);             // A
        Assert.True(new HotkeyBinding { Ctrl = true, VirtualKey = 0x41 }.IsAssignable);  // Ctrl + A
        Assert.True(new HotkeyBinding { VirtualKey = 0x2C }.IsAssignable);               // PrintScreen
        Assert.True(HotkeyBinding.IsStandaloneAllowed(0x87));                             // F24
        Assert.False(HotkeyBinding.IsStandaloneAllowed(0x88));
        Assert.False(new HotkeyBinding { Ctrl = true }.IsAssignable);                    // no key
    }

    [Fact]
    public void ConflictsCompareKeyAndModifiersButNotEnabled()
    {
        var primary = HotkeyBinding.F1Default();
        var disabledF1 = new HotkeyBinding { Enabled = false, VirtualKey = 0x70 };
        var shiftF1 = new HotkeyBinding { Shift = true, VirtualKey = 0x70 };

        // Matches ignores Enabled, so a disabled F1 still clashes with the enabled one; adding
        // Shift makes a different hotkey, and null never matches.
        Assert.True(primary.Matches(disabledF1));
        Assert.False(primary.Matches(shiftF1));
        Assert.False(primary.Matches(null));
    }

    [Fact]
    public void ModifierFlagsAreWin32FlagsWithoutRepeat()
    {
        // Win32 values are Alt 0x1, Control 0x2, Shift 0x4, Win 0x8 and NoRepeat 0x4000, so
        // Ctrl+Alt gives 0x4003, Shift+Win 0x400C, and F1 alone only the NoRepeat bit.
        Assert.Equal(0x4003u, HotkeyBinding.CtrlAltADefault().ToModifierFlags());
        Assert.Equal(0x400Cu, new HotkeyBinding { Shift = true, Win = true, VirtualKey = 0x41 }.ToModifierFlags());
        Assert.Equal(0x4000u, HotkeyBinding.F1Default().ToModifierFlags());
    }
}
