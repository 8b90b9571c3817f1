namespace Sellevan.Dashboard.Engine.Settings;

/// <summary>
/// The answer to "is this acceptable as the dashboard's logo?". A message rather
/// than an exception, so that a rejected logo does not stop anything else.
/// </summary>
public sealed class LogoValidation
{
    private LogoValidation(bool ok, string message, bool remove, string? mimeType, byte[]? bytes)
    {
        Ok = ok;
        Message = message;
        Remove = remove;
        MimeType = mimeType;
        Bytes = bytes;
    }

    /// <summary>Whether the logo will be accepted. When false, <see cref="Message"/> says why.</summary>
    public bool Ok { get; private set; }

    /// <summary>"OK" or a sentence fit to show the user.</summary>
    public string Message { get; private set; }

    /// <summary>True when the request is to clear the logo; <see cref="Bytes"/> is then null.</summary>
    public bool Remove { get; private set; }

    /// <summary>
    /// Set only for an accepted image; null for a removal or a refusal.
    /// </summary>
    public string? MimeType { get; private set; }

    public byte[]? Bytes { get; private set; }

    internal static LogoValidation Image(string mimeType, byte[] bytes)
        => new LogoValidation(true, "OK", false, mimeType, bytes);

    internal static LogoValidation Removal() => new LogoValidation(true, "OK", true, null, null);

    /// <summary>
    /// A refused logo never carries bytes or a type, so callers need not clear them.
    /// </summary>
    internal static LogoValidation Invalid(string message)
        => new LogoValidation(false, message, false, null, null);
}
