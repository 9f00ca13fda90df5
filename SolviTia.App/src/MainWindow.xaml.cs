/*
 * Builds the main window around the injected view model and tray service. The constructor loads an
 * icon from the Resources folder beside the executable if one exists, binds the view model and
 * clears the password box whenever the view model asks. Tray setup waits for Loaded so the window
 * already exists. Typed passwords are copied into the view model by hand, and clicked links open
 * through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Imaging;
using SolviTia.App.Localization;
using SolviTia.App.Services;
using SolviTia.App.ViewModels;

namespace SolviTia.App;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(MainViewModel viewModel, TrayService tray)
    {
        InitializeComponent();
        TrySetAppIcon();
        DataContext = viewModel;
        // Dispatcher.Invoke runs the clear on the window's thread, whichever thread raises the
        // event.
        viewModel.ClearPasswordBoxRequested += () => Dispatcher.Invoke(() => PasswordInput.Password = string.Empty);
        Loaded += (_, _) =>
        {
            tray.Initialize(this);
            tray.SetTexts(UiStrings.Current.Tray_MenuOpen, UiStrings.Current.Tray_MenuExit);
        };
    }

    private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm && sender is PasswordBox pb)
        {
            vm.Password = pb.Password;
        }
    }

    private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marking the event handled stops built-in navigation, so the link opens only in the
        // shell's default handler.
        e.Handled = true;
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
    }

    private void TrySetAppIcon()
    {
        try
        {
            var exeIco = Path.Combine(AppContext.BaseDirectory, "Resources", "app-icon.ico");
            if (File.Exists(exeIco))
            {
                // OnLoad reads the whole image at once, so the file is not kept open.
                Icon = BitmapFrame.Create(new Uri(exeIco, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                return;
            }
            var exePng = Path.Combine(AppContext.BaseDirectory, "Resources", "app-icon.png");
            if (File.Exists(exePng))
            {
                Icon = BitmapFrame.Create(new Uri(exePng, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }
        catch
        {
            // icon optional
        }
    }
}
