using System.Windows;

namespace HG1Discover;

public partial class BetaWarningDialog : Window
{
    public BetaWarningDialog() => InitializeComponent();

    // Cancel is IsCancel and closes with DialogResult false, so only Continue lets the update go on.
    private void ContinueButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
