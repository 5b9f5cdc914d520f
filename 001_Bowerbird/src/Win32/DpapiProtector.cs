/*
 * Protects the sync code at rest with Windows DPAPI for the signed-in user: only this user on
 * this machine can unprotect what it protects.
 */
using System.Security.Cryptography;
using Bowerbird.Core;

namespace Bowerbird.Win32;

internal sealed class DpapiProtector : IDataProtector
{
    public byte[] Protect(byte[] data) =>
        ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    /// <summary>Throws CryptographicException for data another user or machine protected.</summary>
    public byte[] Unprotect(byte[] data) =>
        ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
