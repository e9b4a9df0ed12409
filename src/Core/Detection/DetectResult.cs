/*
 * Carries the outcome of one identify request as an immutable value. The private init setters mean
 * a result can only be built through the four static factories. Each factory fixes Status and
 * fills just the fields that fit that outcome. Callers branch on Status or on the matching Is*
 * flag, then read the panel data for a supported device or Message for any other outcome.
 */
using ElneZo.SupportAssist.Core.Net;

namespace ElneZo.SupportAssist.Core.Detection
{
    /// <summary>
    /// Result of the identify request.
    ///
    /// Status is one of: Supported, Unsupported, Error, HandshakeFailed.
    /// For Supported, ModelCode/ProductName/ImageUrl/Specs contain the panel data.
    /// </summary>
    public sealed class DetectResult
    {
        /// <summary>
        /// Set only by the factories, so exactly one of the four Is* flags below is true for any
        /// instance.
        /// </summary>
        public DetectStatus Status { get; private init; }

        public string ModelCode { get; private init; }
        public string ProductName { get; private init; }
        public string ServiceTag { get; private init; }
        public string ImageUrl { get; private init; }
        public DetectSpecs Specs { get; private init; }
        public string Message { get; private init; }

        public bool IsSupported => Status == DetectStatus.Supported;
        public bool IsUnsupported => Status == DetectStatus.Unsupported;
        public bool IsError => Status == DetectStatus.Error;
        public bool IsHandshakeFailed => Status == DetectStatus.HandshakeFailed;

        /// <summary>
        /// Leaves Message null, while the other three factories leave the model, product, service
        /// tag, image and specs fields null.
        /// </summary>
        public static DetectResult Supported(string modelCode, string productName, string serviceTag, string imageUrl, DetectSpecs specs)
        {
            return new DetectResult
            {
                Status = DetectStatus.Supported,
                ModelCode = modelCode,
                ProductName = productName,
                ServiceTag = serviceTag,
                ImageUrl = imageUrl,
                Specs = specs
            };
        }

        public static DetectResult Unsupported(string message)
        {
            return new DetectResult
            {
                Status = DetectStatus.Unsupported,
                Message = message
            };
        }

        public static DetectResult Error(string message)
        {
            return new DetectResult
            {
                Status = DetectStatus.Error,
                Message = message
            };
        }

        public static DetectResult HandshakeFailed(string message)
        {
            return new DetectResult
            {
                Status = DetectStatus.HandshakeFailed,
                Message = message
            };
        }
    }
}
