/*
 * Holds the outcome of a panel handshake, built only through CreateSuccess or CreateFailed because
 * the setters are private init.
 */
namespace ElneZo.SupportAssist.Core.Detection
{
    /// <summary>
    /// Result of the panel handshake request.
    ///
    /// Contains the session token, installation id and expiry, or an error message.
    /// </summary>
    public sealed class HandshakeResult
    {
        public bool IsSuccess { get; private init; }

        public string Token { get; private init; }
        public string InstallationId { get; private init; }
        public int ExpiresIn { get; private init; }
        public string ErrorMessage { get; private init; }

        /// <summary>
        /// Sets IsSuccess and the session values and leaves ErrorMessage null, so a caller should
        /// check IsSuccess before reading Token, InstallationId or ExpiresIn.
        /// </summary>
        public static HandshakeResult CreateSuccess(
            string token,
            string installationId,
            int expiresIn)
        {
            return new HandshakeResult
            {
                IsSuccess = true,
                Token = token,
                InstallationId = installationId,
                ExpiresIn = expiresIn
            };
        }

        /// <summary>
        /// A failed result has a null Token and InstallationId and an ExpiresIn of zero.
        /// </summary>
        public static HandshakeResult CreateFailed(string errorMessage)
        {
            return new HandshakeResult
            {
                IsSuccess = false,
                ErrorMessage = errorMessage
            };
        }
    }
}
