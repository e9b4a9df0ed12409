namespace ElneZo.SupportAssist.Core.Net;

/// <summary>
/// SupportAssist API endpoint paths (relative).
/// </summary>
public static class ApiEndpoints
{
    /// <summary>
    /// Paths have no leading slash so they resolve under a base address's path.
    /// </summary>
    public const string Handshake = "api/supportassist/handshake";
    public const string Identify = "api/supportassist/identify";
}
