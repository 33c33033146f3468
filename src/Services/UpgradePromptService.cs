/*
 * Shows the paid-feature title and body from LicenseService in a dialog and opens that feature's
 * purchase link only when it returns OK.
 */
using System.Windows;
using BelbeRex.Views;

namespace BelbeRex.Services;

public static class UpgradePromptService
{
    public static void Show(Window owner, PaidFeature feature)
    {
        var title = LicenseService.PaidFeatureTitle(feature);
        var body = LicenseService.PaidFeatureBody(feature);
        var result = StyledMessageDialog.Show(owner, body, title);

        if (result != MessageBoxResult.OK)
        {
            return;
        }

        PurchaseLinkService.Open(feature);
    }
}
