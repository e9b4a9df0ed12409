/*
 * Carries one named step's message, flagged when it reports an error.
 */
namespace ElneZo.SupportAssist.Core.UrlProtocol;

public sealed record ProtocolProgress(string Step, string Message, bool IsError = false);
