/*
 * Turns remote game icon URLs into local file URIs by downloading each image once into a per-user
 * cache folder, naming each file from a SHA-256 hash of the URL. GetOrCacheAsync downloads on a
 * miss, while GetCachedUriOrOriginal only looks up an existing file and never uses the network. A
 * download is written to a uniquely named temp file and then moved into place, so a half-written
 * file is never taken as cached. On failure the caller gets the original URL back.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MelneVia.DorviRia
{
    public static class GameIconCache
    {
        private static readonly HttpClient HttpClient = new HttpClient();
        private const string CacheFolderName = "GameIconCacheV2";

        public static async Task<string> GetOrCacheAsync(string imageUri, string fallbackUri, string authToken = null)
        {
            if (!TryCreateHttpUri(imageUri, out Uri uri))
            {
                // A URL that is not absolute http or https is returned unchanged. The fallback is
                // used only when imageUri is null or blank.
                return string.IsNullOrWhiteSpace(imageUri) ? fallbackUri : imageUri;
            }

            string cacheFilePath = GetCacheFilePath(uri);
            if (IsUsableCacheFile(cacheFilePath))
            {
                return ToFileUri(cacheFilePath);
            }

            // The GUID suffix makes the temp name unique per call, for example "<hash>.png.<32
            // hex>.tmp", so parallel downloads of one URL do not collide. The finally block
            // deletes the temp file whether or not it was promoted.
            string tempFilePath = cacheFilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                Directory.CreateDirectory(GetCacheDirectory());

                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    if (!string.IsNullOrWhiteSpace(authToken))
                    {
                        // Sent as "Authorization: Token <authToken>", and only when a token is
                        // given.
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Token", authToken);
                    }

                    using (var response = await AppDnsFallback.SendAsync(HttpClient, request))
                    {
                        response.EnsureSuccessStatusCode();
                        byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                        if (bytes == null || bytes.Length == 0)
                        {
                            // An empty body is not cached, because a zero-length file would fail
                            // IsUsableCacheFile anyway.
                            return imageUri;
                        }

                        File.WriteAllBytes(tempFilePath, bytes);
                        TryPromoteTempFile(tempFilePath, cacheFilePath);
                        return ToFileUri(cacheFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogError("Game icon cache failed for '" + imageUri + "': " + ex.Message);
                return imageUri;
            }
            finally
            {
                TryDeleteTempFile(tempFilePath);
            }
        }

        public static string GetCachedUriOrOriginal(string imageUri)
        {
            if (!TryCreateHttpUri(imageUri, out Uri uri))
            {
                return imageUri;
            }

            string cacheFilePath = GetCacheFilePath(uri);
            if (!IsUsableCacheFile(cacheFilePath))
            {
                return imageUri;
            }

            return ToFileUri(cacheFilePath);
        }

        private static bool TryCreateHttpUri(string imageUri, out Uri uri)
        {
            uri = null;
            return !string.IsNullOrWhiteSpace(imageUri) &&
                Uri.TryCreate(imageUri, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private static string GetCacheFilePath(Uri uri)
        {
            return Path.Combine(GetCacheDirectory(), GetCacheFileName(uri));
        }

        private static string GetCacheDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DorviRia", CacheFolderName);
        }

        private static string GetCacheFileName(Uri uri)
        {
            // The hash covers AbsoluteUri including the query, so "a.png?v=1" and "a.png?v=2" get
            // separate entries.
            string hash = CreateSha256(uri.AbsoluteUri);
            string extension = GetSafeImageExtension(uri);
            return hash + extension;
        }

        private static string CreateSha256(string value)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));
                // Gives 64 lowercase hex characters from the 32-byte digest.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string GetSafeImageExtension(Uri uri)
        {
            string extension = Path.GetExtension(uri.AbsolutePath);
            // Only the path is used, with the dot included: "/icons/Game.JPG" gives ".jpg". A
            // missing extension, or one longer than 8 characters, becomes ".png".
            if (string.IsNullOrWhiteSpace(extension) || extension.Length > 8)
            {
                return ".png";
            }

            return extension.ToLowerInvariant();
        }

        private static bool IsUsableCacheFile(string filePath)
        {
            try
            {
                // A zero-length file counts as missing, so a truncated entry is downloaded again.
                return File.Exists(filePath) && new FileInfo(filePath).Length > 0;
            }
            catch (Exception exception)
            {
                App.LogIgnoredException("Failed to check cached game icon file", exception);
                return false;
            }
        }

        private static string ToFileUri(string filePath)
        {
            return new Uri(filePath, UriKind.Absolute).AbsoluteUri;
        }

        private static void TryPromoteTempFile(string tempFilePath, string cacheFilePath)
        {
            // If another call has already placed a usable file, this copy is left for the finally
            // block to delete.
            if (IsUsableCacheFile(cacheFilePath))
            {
                return;
            }

            try
            {
                File.Move(tempFilePath, cacheFilePath);
            }
            catch (IOException)
            {
                // A failed Move is ignored if the target has meanwhile become usable. Otherwise it
                // is rethrown to GetOrCacheAsync, which logs it and returns the remote URL.
                if (!IsUsableCacheFile(cacheFilePath))
                {
                    throw;
                }
            }
        }

        private static void TryDeleteTempFile(string tempFilePath)
        {
            try
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch (Exception exception)
            {
                App.LogIgnoredException("Failed to delete temporary game icon file", exception);
            }
        }
    }
}
