/*
 * Windows Forms tray icon whose menu items and double-click only call the delegates passed to the
 * constructor, so it keeps no application state of its own.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElneZo.SupportAssist;

/// <summary>
/// Tray icon with Open / Detect device / Exit; a double-click opens the main window.
/// </summary>
public sealed class TrayIconController : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIconController(Action showMainWindow, Func<Task> runDetectAsync, Action exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => showMainWindow());
        menu.Items.Add("Detect device", null, async (_, _) => await runDetectAsync());
        menu.Items.Add("Exit", null, (_, _) => exit());

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "ElneZo SupportAssist",
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => showMainWindow();
    }

    public void ShowBalloon(string title, string text, bool isError)
    {
        // The balloon is requested for 5000 ms; isError chooses the error icon, otherwise the info
        // icon is used.
        _icon.ShowBalloonTip(5000, title, text, isError ? ToolTipIcon.Error : ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // The icon is hidden first so it leaves the notification area before being disposed.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
