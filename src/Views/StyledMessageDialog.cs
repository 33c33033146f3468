using System.Windows;
using BelbeRex.Services;

namespace BelbeRex.Views;

/// <summary>
/// The upgrade prompt of a paid feature, in the style of ThemedDialog:
/// OK ("upgrade") and Cancel ("later").
/// </summary>
public static class StyledMessageDialog
{
    public static MessageBoxResult Show(Window? owner, string message, string title) =>
        ThemedDialog.Show(owner is { IsVisible: true } ? owner : null, message, title,
            LocalizationService.T("Tray.UpgradePro"), LocalizationService.T("Upgrade.Later"));
}
