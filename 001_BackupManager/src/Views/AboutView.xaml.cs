/*
 * Shows the version as three components through the localized About_VersionFormat string.
 */
using System.Windows.Controls;

namespace BackupManager.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
        VersionText.Text = string.Format(Loc.T("About_VersionFormat"), Services.UpdateService.CurrentVersion.ToString(3));
    }
}
