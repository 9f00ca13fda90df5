/*
 * Puts a notification-area icon on screen whose menu can restore the main window or shut the
 * application down, and a double-click on the icon also restores the window; AppSiteUrls holds
 * site address strings. Initialize must run first, and only its first call takes effect. SetTexts
 * later replaces the menu labels by position, so it relies on the show item being first and the
 * exit item second. Dispose hides the icon and releases it along with any bitmap loaded for it.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows;

using Localization;

namespace SolviTia.App.Services;

public static class AppSiteUrls
{
    public const string BaseSite = "https://solvitia.example";
    public const string SupportTelegram = "https://t.me/SolviTia_support_bot";

    public static string Dashboard => StringTable.GetString075();
    public static string Plans => StringTable.GetString076();
    public static string RefundPolicy => StringTable.GetString077();
}

public sealed class TrayService : IDisposable
{
    private readonly NotifyIcon _notifyIcon = new();
    private Window? _mainWindow;
    /// <summary>
    /// Kept so that the bitmap behind a PNG-based icon can be disposed with the service.
    /// </summary>
    private System.Drawing.Bitmap? _iconBitmap;

    public void Initialize(Window mainWindow)
    {
        if (_mainWindow is not null)
        {
            return;
        }

        _mainWindow = mainWindow;

        // Falls back to the stock application icon when no file loads.
        _notifyIcon.Icon = TryLoadTrayIcon() ?? SystemIcons.Application;
        _notifyIcon.Visible = true;
        _notifyIcon.Text = StringTable.GetString078();

        var contextMenu = new ContextMenuStrip();
        var showItem = new ToolStripMenuItem(StringTable.GetString079());
        showItem.Click += (_, _) => ShowMainWindow();
        var exitItem = new ToolStripMenuItem(StringTable.GetString080());
        exitItem.Click += (_, _) => System.Windows.Application.Current.Shutdown();
        contextMenu.Items.Add(showItem);
        contextMenu.Items.Add(exitItem);

        _notifyIcon.ContextMenuStrip = contextMenu;
        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();
    }

    /// <summary>
    /// Looks for an ICO file first, then a PNG, in a folder under the application's base directory.
    /// Either file being absent, or any load error, gives null.
    /// </summary>
    private System.Drawing.Icon? TryLoadTrayIcon()
    {
        try
        {
            var icoPath = Path.Combine(AppContext.BaseDirectory, StringTable.GetString020(), StringTable.GetString021());
            if (File.Exists(icoPath))
            {
                return new System.Drawing.Icon(icoPath);
            }

            var pngPath = Path.Combine(AppContext.BaseDirectory, StringTable.GetString020(), StringTable.GetString022());
            if (!File.Exists(pngPath))
            {
                return null;
            }

            _iconBitmap = new System.Drawing.Bitmap(pngPath);
            return System.Drawing.Icon.FromHandle(_iconBitmap.GetHicon());
        }
        catch
        {
            return null;
        }
    }

    public void SetTexts(string showLabel, string exitLabel)
    {
        // Before Initialize there is no menu, so the null-conditional makes both label updates
        // no-ops.
        if (_notifyIcon.ContextMenuStrip?.Items[0] is ToolStripMenuItem showItem)
        {
            showItem.Text = showLabel;
        }

        if (_notifyIcon.ContextMenuStrip?.Items[1] is ToolStripMenuItem exitItem)
        {
            exitItem.Text = exitLabel;
        }
    }

    private void ShowMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        _mainWindow.Show();
        // Restores a minimized window before Activate brings it to the front.
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    public void Dispose()
    {
        // Hiding first removes the icon from the notification area at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _iconBitmap?.Dispose();
    }
}
