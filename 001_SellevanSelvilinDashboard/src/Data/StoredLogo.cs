using System;

namespace Sellevan.Selvilin.Dashboard.Data
{
    /// <summary>
    /// The customer's logo in the shape it is kept in.
    /// </summary>
    internal sealed class StoredLogo
    {
        /// <summary>The image type, for example "image/png" or "image/svg+xml".</summary>
        public string MimeType;

        /// <summary>The raw image bytes.</summary>
        public byte[] Bytes;

        /// <summary>The saved file's version, for example "1.0.0".</summary>
        public string Version;
    }
}
