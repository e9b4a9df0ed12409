/*
 * Main window that shows the buffered log, runs device detection on request and drives the update
 * check and install flow. Lines already buffered are copied in at construction, and new ones
 * arrive through OnLine and are queued onto the UI thread. A check keeps the manifest only when an
 * update is available; that controls the install button and is what Install_Click hands to the
 * update service. A required update also opens a modal ForcedUpdateWindow.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using ElneZo.SupportAssist.Core.Detection;
using ElneZo.SupportAssist.Core.Update;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist;

public partial class MainWindow : Window
{
    private readonly Logger _logger;
    private readonly LogBuffer _logBuffer;
    private readonly UpdateService _updateService;
    private readonly DeviceDetectionService _deviceDetection;
    /// <summary>
    /// Set only by a check that found an available update; any later check without one clears it.
    /// </summary>
    private VersionManifest? _availableManifest;
    /// <summary>
    /// WPF can raise Loaded more than once, so this flag limits the automatic check to one run.
    /// </summary>
    private bool _checkedOnLoad;

    public MainWindow(IConfiguration config, Logger logger, LogBuffer logBuffer, UpdateService updateService, DeviceDetectionService deviceDetection)
    {
        _logger = logger;
        _logBuffer = logBuffer;
        _updateService = updateService;
        _deviceDetection = deviceDetection;
        InitializeComponent();

        // The snapshot fills in lines logged before the window existed; OnLine appends the later
        // ones.
        foreach (var line in logBuffer.Snapshot())
            LogBox.AppendText(line + Environment.NewLine);
        // BeginInvoke queues the append on the window's dispatcher without blocking the thread
        // that logged the line.
        logBuffer.OnLine += line => Dispatcher.BeginInvoke(() => LogBox.AppendText(line + Environment.NewLine));
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The automatic check runs once, the first time the window is shown.
        if (_checkedOnLoad) return;
        _checkedOnLoad = true;
        await CheckForUpdatesAsync(userInitiated: false);
    }

    private void CopyLog_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(_logBuffer.ExportText());

    private async void Detect_Click(object sender, RoutedEventArgs e)
    {
        DetectText.Text = "Detecting device...";
        try
        {
            var r = await _deviceDetection.RunDetectAsync(CancellationToken.None);
            // A supported result shows model, product, service tag and specs; otherwise the
            // service's message is shown unchanged.
            DetectText.Text = r.IsSupported
                ? $"Supported: {r.ModelCode} - {r.ProductName} (service tag {r.ServiceTag})" + Environment.NewLine +
                  $"CPU: {r.Specs?.Cpu} | RAM: {r.Specs?.Ram} | Storage: {r.Specs?.Storage} | Display: {r.Specs?.Display}"
                : r.Message;
        }
        catch (Exception ex)
        {
            _logger.Error("main_window_detect_failed", ex);
            DetectText.Text = "Detection failed.";
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(userInitiated: true);

    /// <summary>
    /// Shared by the load-time check and the button. A manual check passes userInitiated true,
    /// which lets it bypass the staged rollout. Telemetry is always requested.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool userInitiated)
    {
        UpdateText.Text = "Checking for updates...";
        try
        {
            var result = await _updateService.CheckForUpdatesAsync(VersionUtil.GetAppVersion(), userInitiated, CancellationToken.None, true);
            UpdateText.Text = result.Message;
            // A rollout-held result carries a manifest but has UpdateAvailable false, so it leaves
            // the button collapsed.
            _availableManifest = result.UpdateAvailable ? result.Manifest : null;
            InstallButton.Visibility = _availableManifest != null ? Visibility.Visible : Visibility.Collapsed;
            // ShowDialog blocks this method until the forced update window closes.
            if (result.UpdateRequired)
                new ForcedUpdateWindow(result, _updateService, _logger) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            _logger.Error("main_window_update_check_failed", ex);
            UpdateText.Text = "Update check failed.";
        }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_availableManifest == null) return;
        // The button stays disabled while downloading so a second click cannot start another
        // install. On failure the message is shown and the button re-enabled.
        InstallButton.IsEnabled = false;
        var (ok, message, _) = await _updateService.DownloadVerifyAndLaunchInstallerAsync(_availableManifest, CancellationToken.None);
        if (ok)
        {
            // Once the installer is launched, the app shuts down.
            Application.Current.Shutdown();
            return;
        }
        UpdateText.Text = message;
        InstallButton.IsEnabled = true;
    }
}
