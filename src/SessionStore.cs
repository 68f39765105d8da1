using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Oven.Launcher
{
    /// <summary>
    /// Keeps the account token per API base URI, one DPAPI-protected file each under
    /// LocalApplicationData/Oven beside launcher-logs.
    /// </summary>
    public static class SessionStore
    {
        // The file name is the hash of the base URI, so a token saved for one server is never
        // read back for another.
        static string FilePath(Uri baseUri) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oven", "session-" + DeviceIdentity.Hash(Encoding.UTF8.GetBytes(baseUri.AbsoluteUri)) + ".bin");

        public static string Load(Uri baseUri)
        {
            // A missing, damaged or foreign file reads as no session.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath(baseUri)), null, DataProtectionScope.CurrentUser)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
        }

        public static void Save(Uri baseUri, string token)
        {
            string path = FilePath(baseUri);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        }

        public static void Clear(Uri baseUri)
        {
            // File.Delete throws when the Oven folder itself is missing.
            string path = FilePath(baseUri);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
