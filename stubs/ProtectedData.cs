/*
 * Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI, not available on Linux): only
 * Protect, Unprotect and DataProtectionScope. It hands on to ASP.NET Core Data Protection, whose keys
 * lie in a folder of this machine (LocalApplicationData/VELVERO.BrameLia/keys), so what one process
 * protects another one on the same machine can unprotect. A failing Unprotect throws CryptographicException.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private static readonly Lazy<IDataProtectionProvider> provider = new Lazy<IDataProtectionProvider>(() =>
            DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "VELVERO.BrameLia", "keys"))));

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            return protector(optionalEntropy, scope).Protect(userData);
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            return protector(optionalEntropy, scope).Unprotect(encryptedData);
        }

        private static IDataProtector protector(byte[] optionalEntropy, DataProtectionScope scope)
        {
            return provider.Value.CreateProtector(nameof(ProtectedData), scope.ToString(),
                optionalEntropy == null ? "" : Convert.ToHexString(optionalEntropy));
        }
    }
}
