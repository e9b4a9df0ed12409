/*
 * Blocking window for a mandatory update that shows the installed and required versions and
 * refuses to close until an installer launch succeeds. Clicking Install runs the update service's
 * download, verification and launch, then shuts down the whole application. On failure it offers a
 * rollback when the service holds a previous version, otherwise it shows the error and re-enables
 * itself for another try.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Win32;
using ElneZo.SupportAssist.Core.Update;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist;

public partial class ForcedUpdateWindow : Window, INotifyPropertyChanged
{
    private readonly UpdateService _updateService;
    private readonly Logger _logger;
    private readonly VersionManifest _manifest;
    /// <summary>
    /// Set only just before Shutdown, and until then the Closing handler cancels every close.
    /// </summary>
    private bool _installSucceeded;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string MessageLine1 { get; }
    public string MessageLine2 { get; }

    public ForcedUpdateWindow(UpdateCheckResult result, UpdateService updateService, Logger logger)
    {
        _updateService = updateService;
        _logger = logger;
        // Without a manifest the constructor throws before any UI is built, since Install needs
        // it.
        _manifest = result.Manifest ?? throw new InvalidOperationException("Forced update requires a manifest.");
        MessageLine1 = $"Installed version: v{result.CurrentVersion}";
        MessageLine2 = $"Required version: v{result.LatestVersion}";
        // DataContext is set before InitializeComponent so bindings to the message lines resolve
        // when the markup loads.
        DataContext = this;
        InitializeComponent();
        Closing += ForcedUpdateWindow_Closing;
    }

    private void ForcedUpdateWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_installSucceeded)
            e.Cancel = true;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disabling the window blocks a second click while the download runs.
            IsEnabled = false;
            // ConfigureAwait(false) may resume off the UI thread, which is why all UI work below
            // goes through Dispatcher.InvokeAsync.
            var (ok, msg, rollbackAvailable) =
                await _updateService.DownloadVerifyAndLaunchInstallerAsync(_manifest, CancellationToken.None).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (!ok)
                {
                    // A non-null rollback version decides between offering rollback and showing
                    // the plain error.
                    if (_updateService.GetRollbackData().Version != null)
                    {
                        if (MessageBox.Show(this, msg + "\n\nA previous version is available for rollback. Try rollback?", "SupportAssist Update",
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            var (rb, rbMsg) = _updateService.TryLaunchRollbackInstaller();
                            MessageBox.Show(this, rbMsg, "SupportAssist Rollback", MessageBoxButton.OK,
                                rb ? MessageBoxImage.Information : MessageBoxImage.Warning);
                            // Only a successful rollback launch shuts down; otherwise control
                            // falls through and re-enables the window.
                            if (rb)
                                System.Windows.Application.Current.Shutdown();
                        }
                    }
                    else
                        MessageBox.Show(this, msg, "SupportAssist Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                    IsEnabled = true;
                    return;
                }

                // The flag must be set before Shutdown so the Closing handler lets this window
                // close.
                _installSucceeded = true;
                System.Windows.Application.Current.Shutdown();
            });
        }
        catch (Exception ex)
        {
            _logger.Error("forced_update_install_failed", ex);
            await Dispatcher.InvokeAsync(() =>
            {
                MessageBox.Show(this, "Could not launch the installer.", "SupportAssist Update", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Re-enabling lets the user retry after the exception, because the window was
                // disabled before the download started.
                IsEnabled = true;
            });
        }
    }

    protected void RaisePropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
