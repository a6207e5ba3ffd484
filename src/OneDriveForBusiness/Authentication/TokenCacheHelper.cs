/*
 * Persists the MSAL user token cache to a file encrypted with Windows DPAPI for the current user.
 * EnableSerialization registers two callbacks. Before each cache access the file is decrypted and
 * loaded into the cache, and after an access that changed the cache it is serialized, encrypted
 * and written back. Every file operation is skipped until SetCachePath has supplied a directory,
 * and a shared lock keeps a read and a write from overlapping.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace OneDriveForBusiness.Authentication
{
    /// <summary>
    /// Utility class to enable serialization of the Token cache to a file
    /// </summary>
    public static class TokenCacheHelper
    {
        private const string CacheFileName = "cache.bin3";
        /// <summary>
        /// Stays null until SetCachePath runs, and while it is null or whitespace every method
        /// returns without touching disk.
        /// </summary>
        private static string _cacheFilePath = null;
        private static readonly object FileLock = new object();

        public static void SetCachePath(string cachePath)
        {
            _cacheFilePath = Path.Combine(cachePath, CacheFileName);
        }

        public static void ClearCache()
        {
            if (!VerifyCacheFilePath())
            {
                return;
            }

            try
            {
                // File.Delete does not throw for a missing file, and any other delete error is
                // ignored, so signing out never fails here.
                File.Delete(_cacheFilePath);
            }
            catch (Exception)
            {
            }
        }

        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (!VerifyCacheFilePath())
            {
                return;
            }

            lock (FileLock)
            {
                try
                {
                    // When no file exists, null is passed in. A file that cannot be decrypted, for
                    // example one written under another Windows user, is ignored rather than
                    // failing the token request, while other I/O errors still propagate.
                    args.TokenCache.DeserializeMsalV3(File.Exists(_cacheFilePath)
                        ? ProtectedData.Unprotect(File.ReadAllBytes(_cacheFilePath), null, DataProtectionScope.CurrentUser)
                        : null);
                }
                catch (CryptographicException)
                {
                }
            }
        }

        public static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            if (!VerifyCacheFilePath())
            {
                return;
            }

            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // The whole file is rewritten, and only when the access changed the cache, so
                    // read-only lookups cause no disk writes.
                    File.WriteAllBytes(_cacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
                }
            }
        }

        private static bool VerifyCacheFilePath()
        {
            if (string.IsNullOrWhiteSpace(_cacheFilePath))
            {
                return false;
            }

            return true;
        }

        internal static void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }
    }
}
