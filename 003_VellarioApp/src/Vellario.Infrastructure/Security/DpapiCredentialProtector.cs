using System.Security.Cryptography;
using System.Text;

namespace Vellario.Infrastructure.Security;

/// <summary>Protects stored provider passwords with Windows DPAPI for the current user (Base64 text).</summary>
public sealed class DpapiCredentialProtector
{
    public string Protect(string plainText)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedText)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
}
