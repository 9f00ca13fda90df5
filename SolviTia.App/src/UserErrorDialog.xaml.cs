/*
 * Shows the given message in a text box, with null shown as empty, and closes when its button is
 * clicked.
 */
using System.Windows;
using SolviTia.App.Localization;

namespace SolviTia.App;

public partial class UserErrorDialog : Window
{
    public UserErrorDialog(string message)
    {
        InitializeComponent();
        MessageTextBox.Text = message ?? string.Empty;
    }

    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
}
