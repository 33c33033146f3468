/*
 * Shows a localized update-complete dialog naming the given version and reports whether its
 * don't-show-again box was ticked when read.
 */
using System.Windows;

namespace BelbeRex;

public partial class UpdateSuccessWindow : Window
{
    /// <summary>
    /// IsChecked is a nullable bool, so an indeterminate or unset box counts as not ticked.
    /// </summary>
    public bool SuppressFutureNotifications => DontShowAgainCheck.IsChecked == true;

    public UpdateSuccessWindow(string version)
    {
        InitializeComponent();
        Title = Services.LocalizationService.T("Msg.Update.DoneTitle");
        TitleText.Text = Services.LocalizationService.T("Msg.Update.DoneTitle");
        BodyText.Text = Services.LocalizationService.T("Msg.Update.DoneBody", version);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
