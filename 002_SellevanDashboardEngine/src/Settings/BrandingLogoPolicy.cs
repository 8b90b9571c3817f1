using System;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.State;

namespace Sellevan.Dashboard.Engine.Settings;

/// <summary>
/// What the dashboard will accept as its logo, and how the answer is worded.
///
/// The check that matters — "this really is a PNG, not something with a .png
/// name" — is made on the decoded bytes, not on the declared type alone.
///
/// Failures are reported as <i>messages</i> rather than thrown, so a rejected
/// logo does not stop anything else from applying.
/// </summary>
public static class BrandingLogoPolicy
{
    /// <summary>
    /// 262144 bytes is 256 KB, the figure shown in the too-big message.
    /// </summary>
    public const int MaxBytes = 262144;

    public const string Png = "image/png";
    public const string Jpeg = "image/jpeg";
    public const string WebP = "image/webp";

    public static readonly string[] MimeTypes =
    {
        Png,
        Jpeg,
        WebP,
    };

    /// <summary>
    /// The longest base64 text accepted. Checking the encoded form first means a
    /// logo that is too big is rejected before it is ever decoded.
    /// </summary>
    private const int MaxEncodedLength = 349596;

    public static LogoValidation Validate(BrandingLogoUpload upload)
    {
        if (upload == null) return LogoValidation.Invalid("No logo was sent.");

        // A removal request is accepted before any type or data checks, so its image fields are
        // ignored.
        if (upload.Remove) return LogoValidation.Removal();

        // Declared type is trimmed and lower-cased, so " Image/PNG " is accepted as image/png.
        var declared = upload.MimeType == null ? null : upload.MimeType.Trim().ToLowerInvariant();
        if (declared == null || !MimeTypes.Contains(declared))
            return LogoValidation.Invalid($"The logo must be a PNG, JPEG or WebP image (got '{upload.MimeType}').");

        var text = StripDataUrl(upload.DataBase64);
        if (string.IsNullOrEmpty(text)) return LogoValidation.Invalid("The logo has no image data.");
        // The length check runs on the stripped text, so whitespace and a data URL prefix do not
        // count toward the limit.
        if (text.Length > MaxEncodedLength) return LogoValidation.Invalid(TooBig());

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return LogoValidation.Invalid("The logo's image data is not valid base64.");
        }

        if (bytes.Length == 0) return LogoValidation.Invalid("The logo has no image data.");
        if (bytes.Length > MaxBytes) return LogoValidation.Invalid(TooBig());

        var actual = Sniff(bytes);
        if (actual == null) return LogoValidation.Invalid("The file is not a PNG, JPEG or WebP image.");

        // The declared type must match the sniffed one exactly; a JPEG sent as image/png is
        // refused with both names in the message.
        if (actual != declared)
            return LogoValidation.Invalid(
                $"The file is a {Name(actual)} image, but was sent as {Name(declared)}.");

        return LogoValidation.Image(declared, bytes);
    }

    /// <summary>
    /// The MIME type the bytes actually are, from their leading magic number;
    /// null when they are none of the three accepted image formats.
    /// </summary>
    public static string? Sniff(byte[]? bytes)
    {
        if (bytes == null) return null;

        if (StartsWith(bytes, 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return Png;
        if (StartsWith(bytes, 0, 0xFF, 0xD8, 0xFF)) return Jpeg;
        // WebP needs at least 12 bytes because its second signature sits at offset 8.
        if (bytes.Length >= 12 && StartsWith(bytes, 0, 0x52, 0x49, 0x46, 0x46) && StartsWith(bytes, 8, 0x57, 0x45, 0x42, 0x50)) return WebP;

        return null;
    }

    /// <summary>
    /// A version for the served bytes. It is a hash of the bytes, not of the file
    /// name, so it changes exactly when the bytes change.
    /// </summary>
    public static string? VersionOf(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;

        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            var hash = sha.ComputeHash(bytes);
            // Only the first 8 bytes of the hash are kept, giving a 16-character lower-case hex
            // version.
            return string.Concat(hash.Take(8).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Accepts a bare base64 string or a "data:image/png;base64,..." URL, and
    /// forgives the line wrapping and spaces a pasted value can carry.
    /// </summary>
    private static string? StripDataUrl(string? text)
    {
        if (text == null) return null;

        var value = text.Trim();

        var comma = value.IndexOf(',');
        // Only text after the first comma is kept, and only when it starts with "data:"; the media
        // type inside the URL is not checked against the declared one.
        if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
            value = value.Substring(comma + 1);

        return new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    private static bool StartsWith(byte[] bytes, int offset, params byte[] magic)
    {
        // A buffer shorter than offset plus signature is a non-match rather than an index error.
        if (bytes.Length < offset + magic.Length) return false;

        for (var i = 0; i < magic.Length; i++)
            if (bytes[offset + i] != magic[i]) return false;

        return true;
    }

    private static string Name(string mime)
    {
        switch (mime)
        {
            case Png: return "PNG";
            case Jpeg: return "JPEG";
            case WebP: return "WebP";
            // Unknown types are echoed as given, which keeps the mismatch message readable.
            default: return mime;
        }
    }

    private static string TooBig() => $"The logo is larger than {MaxBytes / 1024} KB. Use a smaller image (the app shrinks it to 512 px first).";
}
