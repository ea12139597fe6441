/*
 * Encrypts text for the current Windows user with DPAPI, using no extra entropy, and stores it as
 * base64. Unprotect turns every failure, including malformed base64, into an empty string, which
 * callers cannot tell apart from an empty secret.
 */
using System.Security.Cryptography;
using System.Text;

namespace Rentatra.Client.Shared;

/// <summary>本机用户范围的口令加密（DPAPI），落盘为 base64。</summary>
public static class Dpapi
{
    public static string Protect(string plain)
    {
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>解不开（换了用户/机器或内容损坏）时返回空串。</summary>
    public static string Unprotect(string b64)
    {
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(b64), null, DataProtectionScope.CurrentUser));
        }
        catch
        {
            return "";
        }
    }
}
