using System.Security.Cryptography;
using System.Text;
using DaldeLia.Core.Diagnostics;

namespace DaldeLia.Core.Lookup;

/// <summary>
/// Password storage safely (DPAPI CurrentUser): the user's password is never stored
/// in plain text.
/// </summary>
public static class SecretText
{
    /// <summary>
    /// Must stay unchanged. Values protected with other entropy no longer decrypt, and Unprotect
    /// then returns "".
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DaldeLia");
    private const string Tag = "dpapi:";

    /// <summary>plain → "dpapi:&lt;base64&gt;"; on other platforms: plain text unchanged.</summary>
    public static string Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        // Stored without the prefix, so Unprotect returns it unchanged on this platform.
        if (!OperatingSystem.IsWindows()) return plain;
        try
        {
            var enc = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
            return Tag + Convert.ToBase64String(enc);
        }
        catch (Exception ex) { ZbLog.Error(nameof(SecretText) + "." + nameof(Protect), ex); return plain; }   // defensive - never throws
    }

    /// <summary>"dpapi:&lt;base64&gt;" → plain; no/other prefix (old settings) → unchanged.</summary>
    public static string Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        if (!stored.StartsWith(Tag, StringComparison.Ordinal)) return stored;   // compatible: plain text
        if (!OperatingSystem.IsWindows()) return "";   // wrapped user password, other platform:
                                                       // DO NOT return the envelope as a visible
                                                       // password - the user is simply logged out.
        try
        {
            var protectedBytes = Convert.FromBase64String(stored[Tag.Length..]);
            var raw = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch (Exception ex) { ZbLog.Ignored(nameof(SecretText) + "." + nameof(Unprotect), ex); return ""; }   // other user's profile/corrupted file
    }
}
