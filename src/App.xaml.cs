/*
 * Starts a tray-resident desktop application. On startup it appends an early diagnostic line, then
 * either runs a headless update check that ends the process with an exit code, or builds
 * configuration and file logging. After that it acts on a protocol request passed on the command
 * line and brings up device detection, the optional bridge server and the tray icon. Startup fills
 * the fields, and the tray callbacks later read them and return early while any they need is still
 * null. The main window is created on the first tray request and hides instead of closing, so the
 * process stays alive until something calls Shutdown.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.Configuration;
using ElneZo.SupportAssist.Core.Bridge;
using ElneZo.SupportAssist.Core.Detection;
using ElneZo.SupportAssist.Core.Identity;
using ElneZo.SupportAssist.Core.Net;
using ElneZo.SupportAssist.Core.Storage;
using ElneZo.SupportAssist.Core.UrlProtocol;
using ElneZo.SupportAssist.Core.Update;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist;

public partial class App : Application
{
    /// <summary>
    /// All fields stay null until Application_Startup assigns them, and the diagnostics, ping and
    /// crash paths leave some of them unset.
    /// </summary>
    private Logger? _logger;
    private IConfiguration? _config;
    private LogBuffer? _logBuffer;
    private BridgeServer? _bridge;
    private TrayIconController? _tray;
    private MainWindow? _mainWindow;
    private DeviceDetectionService? _deviceDetection;
    private UpdateService? _updateService;
    private ProtocolHandler? _protocolHandler;

    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        // Early diagnostic log before the Logger is created.
        try
        {
            // Plain file I/O is used because no Logger exists yet, and the empty catch means a
            // failure here can never stop startup.
            var earlyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneZo", "SupportAssist");
            Directory.CreateDirectory(earlyDir);
            File.AppendAllText(Path.Combine(earlyDir, "early-startup.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Application_Startup entered | args={string.Join(" | ", e.Args ?? Array.Empty<string>())}{Environment.NewLine}");
        }
        catch { }

        // Update diagnostics mode: no UI. Exit code 0 = up-to-date, 10 = update available,
        // 11 = forced update, 20 = error.
        if ((e.Args ?? Array.Empty<string>()).Any(a => string.Equals(a, "--update-diagnostics", StringComparison.OrdinalIgnoreCase)))
        {
            // No exception handlers are attached on this path, and each outcome ends in
            // Environment.Exit, so control never reaches the normal startup below.
            try
            {
                _config = BuildConfiguration();
                _logBuffer = new LogBuffer(2500);
                _logger = new Logger(2000, _logBuffer);
                var defaultLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ElneZo", "SupportAssist", "logs");
                var logDir = Environment.ExpandEnvironmentVariables(_config["Logging:LogDir"] ?? "").Trim();
                if (string.IsNullOrWhiteSpace(logDir)) logDir = defaultLog;
                // If the configured folder cannot be created, the default is tried, and a failure
                // there too lands in the catch below and exits with 20.
                try { Directory.CreateDirectory(logDir); } catch { logDir = defaultLog; Directory.CreateDirectory(logDir); }
                _logger.ConfigureFileLogging(logDir, _config["Logging:MaxFiles"]);
                _logger.Info("startup: --update-diagnostics mode, no UI");
                var svc = new UpdateService(_config, _logger);
                var curVer = VersionUtil.GetAppVersion();
                var res = await svc.CheckForUpdatesAsync(curVer, true, CancellationToken.None, false).ConfigureAwait(false);
                _logger.Info($"update_diagnostics result ok={res.Ok} updateAvailable={res.UpdateAvailable} updateRequired={res.UpdateRequired} message={res.Message}");
                // Ok false gives 20 whatever the flags say; with Ok true, UpdateRequired wins over
                // UpdateAvailable, so a result with both set exits 11.
                Environment.Exit(res.Ok ? (res.UpdateRequired ? 11 : res.UpdateAvailable ? 10 : 0) : 20);
            }
            catch (Exception ex)
            {
                // _logger is still null if the failure came from BuildConfiguration, for example a
                // missing appsettings.json, so nothing is logged then.
                _logger?.Error(ex, "update_diagnostics exception");
                Environment.Exit(20);
            }
            return;
        }

        // These handlers are attached before the Logger exists, so each uses _logger?. and
        // swallows its own errors, and exceptions raised before the logger is assigned go
        // unlogged.
        try
        {
            // Process-level unhandled exception capture: log only.
            AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
            {
                // ExceptionObject is typed object, so a value that isn't an Exception is wrapped
                // to make it loggable.
                try { _logger?.Error("unhandled_exception", ev.ExceptionObject as Exception ?? new Exception(ev.ExceptionObject?.ToString())); } catch { }
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ev) =>
            {
                try { _logger?.Error("unobserved_task_exception", ev.Exception); } catch { }
                ev.SetObserved();
            };
            // UI dispatcher-level unhandled exceptions are logged and marked handled.
            DispatcherUnhandledException += (_, ev) =>
            {
                try { _logger?.Error("dispatcher_unhandled_exception", ev.Exception); } catch { }
                // Marking it handled keeps the application running after a UI-thread exception
                // instead of letting WPF terminate it.
                ev.Handled = true;
            };

            _config = BuildConfiguration();
            _logBuffer = new LogBuffer(2500);
            _logger = new Logger(2000, _logBuffer);

            var defaultLogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ElneZo", "SupportAssist", "logs");
            // Environment variables inside the setting are expanded; a missing key becomes an
            // empty string, which selects the LocalApplicationData default.
            var logDir = Environment.ExpandEnvironmentVariables(_config["Logging:LogDir"] ?? "").Trim();
            if (string.IsNullOrWhiteSpace(logDir)) logDir = defaultLogDir;
            // Fall back to LocalAppData if the configured dir is unusable.
            try { Directory.CreateDirectory(logDir); }
            catch { logDir = defaultLogDir; Directory.CreateDirectory(logDir); }
            // MaxFiles is handed over as the raw configuration string, which is null when the key
            // is absent.
            _logger.ConfigureFileLogging(logDir, _config["Logging:MaxFiles"]);
            _logger.Info($"startup version={VersionUtil.GetAppVersion()}");

            var store = new InstallationStore(_logger);
            var validator = new ReturnUrlValidator(_config);
            _protocolHandler = new ProtocolHandler(_config, _logger, validator);

            var startupArgs = e.Args ?? Array.Empty<string>();
            _logger.Info($"startup args count={startupArgs.Length}");
            for (var i = 0; i < startupArgs.Length; i++)
                _logger.Info($"startup arg[{i}]={startupArgs[i]}");

            // A ping request only runs the protocol handler and exits; no detection, tray, bridge or window.
            if (_protocolHandler.TryExtractProtocolRequest(startupArgs, out var pingRequest, out _) &&
                string.Equals(pingRequest.Action, "ping", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Info("startup: ping — exit after handler");
                // The handler task is not awaited, and the process ends here only if the handler
                // invokes this callback, since the return below skips all other startup.
                _ = _protocolHandler.TryHandleStartupArgsAsync(startupArgs, new Progress<ProtocolProgress>(_ => { }), () =>
                {
                    Shutdown();
                    return Task.CompletedTask;
                });
                return;
            }

            var channelSelector = new ChannelSelector(_config);
            var apiClient = new ApiClient(_config, _logger);
            var uuid = new UuidCollector(_logger);
            _deviceDetection = new DeviceDetectionService(_config, _logger, store, uuid, apiClient, channelSelector);
            _updateService = new UpdateService(_config, _logger);
            StartupRegistry.RegisterCurrentUserRun(_config, _logger);

            // Bridge is on unless the key exists with another value: a missing key or "TRUE"
            // enables it, while "false" or "0" disables it.
            if (string.Equals(_config["SupportAssist:Bridge:Enabled"] ?? "true", "true", StringComparison.OrdinalIgnoreCase))
            {
                if (_deviceDetection != null)
                {
                    // The bridge receives a delegate rather than the service, so each
                    // bridge-triggered detection runs the same RunDetectAsync the tray uses.
                    _bridge = new BridgeServer(_config, _logger, ct => _deviceDetection.RunDetectAsync(ct));
                    _bridge.Start();
                }
            }

            // The tray holds no state of its own and gets show-window, detect and shutdown as
            // callbacks into this class.
            _tray = new TrayIconController(EnsureMainWindowVisible, TrayRunDetectAsync, Shutdown);

            // Unlike the ping path, the completion callback does nothing, so the app keeps running
            // in the tray after the request is handled.
            _ = _protocolHandler.TryHandleStartupArgsAsync(startupArgs, new Progress<ProtocolProgress>(_ => { }), () => Task.CompletedTask);
        }
        catch (Exception ex)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ElneZo", "SupportAssist");
                Directory.CreateDirectory(dir);
                // crash.log is overwritten on every fatal startup, unlike the appended early log,
                // and both this write and the message box swallow their own failures so Shutdown
                // is still reached.
                File.WriteAllText(Path.Combine(dir, "crash.log"), ex.ToString());
            }
            catch { }

            try
            {
                MessageBox.Show(ex.ToString(), "ElneZo SupportAssist - Crash", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
            Shutdown();
        }
    }

    private void EnsureMainWindowVisible()
    {
        // Nothing is shown unless startup assigned all five objects, which the ping and crash
        // paths do not.
        if (_config == null || _logger == null || _logBuffer == null || _updateService == null || _deviceDetection == null)
            return;

        // Invoke runs the body on the UI thread and blocks the caller until the window is shown.
        Dispatcher.Invoke(() =>
        {
            if (_mainWindow == null)
            {
                // The window is built once and reused, because closing only hides it.
                _mainWindow = new MainWindow(_config, _logger, _logBuffer, _updateService, _deviceDetection!);
                _mainWindow.Closing += MainWindow_ClosingToTray;
                MainWindow = _mainWindow;
            }
            _mainWindow.Show();
            _mainWindow.Activate();
            // Resetting the state restores a minimized window after it is shown and activated.
            _mainWindow.WindowState = WindowState.Normal;
        });
    }

    private void MainWindow_ClosingToTray(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling the close keeps the same instance alive, so the next tray request reshows it
        // with its state intact.
        e.Cancel = true;
        _mainWindow?.Hide();
    }

    private async Task TrayRunDetectAsync()
    {
        if (_deviceDetection == null || _logger == null || _tray == null)
            return;

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the balloon calls below run
            // on the thread that started detection.
            var r = await _deviceDetection.RunDetectAsync(CancellationToken.None).ConfigureAwait(true);
            // Three outcomes map to balloons: supported shows the model code, while unsupported
            // and any other result show the service message with a fallback text, both flagged as
            // warnings.
            if (r.IsSupported)
                _tray.ShowBalloon("SupportAssist", $"Supported: {r.ModelCode}".Trim(), false);
            else if (r.IsUnsupported)
                _tray.ShowBalloon("SupportAssist", r.Message ?? "Unsupported", true);
            else
                _tray.ShowBalloon("SupportAssist", r.Message ?? "Detection failed", true);
        }
        catch (Exception ex)
        {
            _logger.Error("tray_detect_failed", ex);
            _tray.ShowBalloon("SupportAssist", "Detection failed.", true);
        }
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        // The bridge is stopped and the tray disposed before the logger, and each call is skipped
        // if startup never created that object.
        _bridge?.Stop();
        _tray?.Dispose();
        _logger?.Dispose();
    }

    private static IConfiguration BuildConfiguration()
    {
        // appsettings.json must sit beside the executable, and a missing file throws at Build.
        // Environment variables are added later and override JSON keys, for example
        // SupportAssist__Bridge__Enabled maps to SupportAssist:Bridge:Enabled.
        var basePath = AppContext.BaseDirectory;
        var jsonPath = Path.Combine(basePath, "appsettings.json");
        return new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddJsonFile(jsonPath, optional: false, reloadOnChange: false)
            .AddEnvironmentVariables()
            .Build();
    }
}
