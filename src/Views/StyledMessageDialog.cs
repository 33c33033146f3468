using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelbeRex.Services;

namespace BelbeRex.Views;

/// <summary>
/// The upgrade prompt of a paid feature, in the style of ThemedDialog:
/// OK ("upgrade") and Cancel ("later").
/// </summary>
public static class StyledMessageDialog
{
    public static MessageBoxResult Show(Window? owner, string message, string title)
    {
        var window = new Window
        {
            Title = title,
            Width = 500,
            MinHeight = 160,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Background = Brushes.White,
            FontFamily = new FontFamily("Microsoft YaHei UI")
        };
        if (owner != null && owner.IsVisible)
        {
            window.Owner = owner;
        }

        var layout = new StackPanel
        {
            Margin = new Thickness(22, 20, 22, 18)
        };
        layout.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 15,
            LineHeight = 23,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
            Margin = new Thickness(0, 0, 0, 20)
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var laterButton = new Button
        {
            Content = LocalizationService.T("Upgrade.Later"),
            MinWidth = 78,
            Height = 32,
            Margin = new Thickness(0, 0, 10, 0),
            IsCancel = true
        };
        var upgradeButton = new Button
        {
            Content = LocalizationService.T("Tray.UpgradePro"),
            MinWidth = 78,
            Height = 32,
            IsDefault = true
        };
        upgradeButton.Click += (_, _) => window.DialogResult = true;
        buttons.Children.Add(laterButton);
        buttons.Children.Add(upgradeButton);
        layout.Children.Add(buttons);
        window.Content = layout;

        return window.ShowDialog() == true ? MessageBoxResult.OK : MessageBoxResult.Cancel;
    }
}
