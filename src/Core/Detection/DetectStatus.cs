using ElneZo.SupportAssist.Core.Net;

namespace ElneZo.SupportAssist.Core.Detection;

/// <summary>
/// Result of device detection.
/// </summary>
public enum DetectStatus
{
    /// <summary>
    /// HandshakeFailed is kept separate from Error so the bridge can report "handshake_failed".
    /// </summary>
    Supported,
    Unsupported,
    Error,
    HandshakeFailed
}
