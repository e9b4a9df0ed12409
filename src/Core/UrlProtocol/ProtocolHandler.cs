using Microsoft.Extensions.Configuration;
using ElneZo.SupportAssist.Core.Util;

namespace ElneZo.SupportAssist.Core.UrlProtocol;

public sealed class ProtocolHandler
{
    private const string Scheme = "elnezo-supportassist";
    private const string ActionDetect = "detect";
    private const string ActionPing = "ping";
    private const string ActionOpen = "open";

    private readonly IConfiguration _config;
    private readonly Logger _logger;
    private readonly ReturnUrlValidator _returnUrlValidator;
    /// <summary>
    /// Stays 0 until the first call that has non-empty args, then becomes 1; it is set atomically,
    /// so repeat or concurrent calls return false.
    /// </summary>
    private int _handledStartupArgs;

    public ProtocolHandler(IConfiguration config, Logger logger, ReturnUrlValidator returnUrlValidator)
    {
        _config = Guard.NotNull(config);
        _logger = Guard.NotNull(logger);
        _returnUrlValidator = Guard.NotNull(returnUrlValidator);
    }

    public bool IsProtocolArg(string arg) =>
        !string.IsNullOrWhiteSpace(arg) &&
        arg.Trim().StartsWith($"{Scheme}://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the first matching argument is parsed and later ones are ignored. On failure request is
    /// an empty ProtocolRequest, and errorCode stays "no_protocol_args" unless parsing set a more
    /// specific code.
    /// </summary>
    public bool TryExtractProtocolRequest(string[]? args, out ProtocolRequest request, out string errorCode)
    {
        request = new ProtocolRequest();
        errorCode = "no_protocol_args";

        if (args is null || args.Length == 0) return false;

        var protocolArg = args.FirstOrDefault(IsProtocolArg)?.Trim();
        if (string.IsNullOrWhiteSpace(protocolArg))
            return false;

        return TryParseProtocolArg(protocolArg, out request, out errorCode);
    }

    /// <summary>
    /// Returns true when the arguments were consumed as a protocol request, including an invalid
    /// protocol URL that triggers exit. Returns false when there was nothing to handle, the call
    /// was a repeat, or the final unmatched-action branch is reached, so the caller can go on with
    /// normal startup.
    /// </summary>
    public async Task<bool> TryHandleStartupArgsAsync(
        string[]? args,
        IProgress<ProtocolProgress> progress,
        Func<Task> requestExitAsync)
    {
        _logger.Info("protocol: entered TryHandleStartupArgsAsync");

        if (args is null || args.Length == 0) return false;
        // Exchange returns the previous value, so only the first call with arguments gets past
        // this point.
        if (Interlocked.Exchange(ref _handledStartupArgs, 1) == 1) return false;

        if (!TryExtractProtocolRequest(args, out var request, out var parseError))
        {
            // An argument that looks like a protocol URL but failed to parse is reported and
            // requests exit; arguments with no protocol URL fall through to normal startup.
            if (args.Any(IsProtocolArg))
            {
                _logger.Warn("protocol_parse_failed", parseError);
                progress.Report(new ProtocolProgress("parse", $"Invalid protocol URL ({parseError}).", IsError: true));
                await requestExitAsync().ConfigureAwait(false);
                return true;
            }
            return false;
        }

        var action = request.Action ?? "";
        var returnUrl = request.ReturnUrl ?? "";

        if (action.Equals(ActionPing, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Info("protocol_ping_ok");
            await requestExitAsync().ConfigureAwait(false);
            return true;
        }

        if (action.Equals(ActionOpen, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Info($"protocol_open return_url={returnUrl}");

            if (!string.IsNullOrWhiteSpace(returnUrl))
            {
                // The return URL is only checked and logged here: the parsed result is discarded
                // and the window is brought forward whether or not it passes.
                if (!_returnUrlValidator.TryValidate(returnUrl, out _, out var rejectCode))
                    _logger.Warn("return_url_rejected", rejectCode);
            }

            BringAppToForeground();
            return true;
        }

        if (action.Equals(ActionDetect, StringComparison.OrdinalIgnoreCase))
        {
            _logger.Info($"protocol_detect_ignored_use_bridge return_url_present={!string.IsNullOrWhiteSpace(returnUrl)}");
            progress.Report(new ProtocolProgress("info", "Use the website Detect button (local bridge).", IsError: false));
            BringAppToForeground();
            return true;
        }

        _logger.Warn("protocol_parse_failed", "protocol_action_invalid");
        return false;
    }

    public static bool TryParseProtocolArg(string arg, out ProtocolRequest request, out string error)
    {
        request = new ProtocolRequest();
        error = "invalid_args";

        if (!Uri.TryCreate(arg, UriKind.Absolute, out var uri))
        {
            error = "protocol_uri_invalid";
            return false;
        }

        if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            error = "protocol_scheme_invalid";
            return false;
        }

        var action = GetAction(uri);
        if (!string.Equals(action, ActionDetect, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(action, ActionPing, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(action, ActionOpen, StringComparison.OrdinalIgnoreCase))
        {
            error = "protocol_action_invalid";
            return false;
        }

        var returnUrl = UrlBuilder.GetQueryParam(uri.Query ?? "", "return_url");
        request = new ProtocolRequest
        {
            OriginalArg = arg,
            RawUri = uri,
            Action = action,
            ReturnUrl = returnUrl ?? ""
        };
        error = "";
        return true;
    }

    private static string GetAction(Uri uri)
    {
        var hostAction = (uri.Host ?? "").Trim();
        var path = uri.AbsolutePath ?? "";
        if (!string.IsNullOrWhiteSpace(hostAction))
        {
            if (string.IsNullOrWhiteSpace(path) || path == "/")
                return hostAction;
        }

        var trimmedPath = path.Trim('/');
        if (string.IsNullOrWhiteSpace(trimmedPath))
            return hostAction;

        var slash = trimmedPath.IndexOf('/');
        return slash < 0 ? trimmedPath : trimmedPath[..slash];
    }

    /// <summary>
    /// Invoke runs the lambda on the dispatcher thread that owns the window. Setting Topmost on and
    /// then off raises the window above others without leaving it pinned. With no current
    /// Application nothing happens, and any exception is swallowed.
    /// </summary>
    private static void BringAppToForeground()
    {
        try
        {
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                var win = System.Windows.Application.Current.MainWindow;
                if (win is not null)
                {
                    win.Activate();
                    win.WindowState = System.Windows.WindowState.Normal;
                    win.Topmost = true;
                    win.Topmost = false;
                }
            });
        }
        catch
        {
        }
    }
}

/// <summary>
/// Parsed form of a protocol URL; the defaults describe an empty request, and RawUri defaults to a
/// detect URL so it is never null.
/// </summary>
public sealed class ProtocolRequest
{
    public string OriginalArg { get; init; } = "";
    public Uri RawUri { get; init; } = new("elnezo-supportassist://detect");
    public string Action { get; init; } = "";
    public string ReturnUrl { get; init; } = "";
}
