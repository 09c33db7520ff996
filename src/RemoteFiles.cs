/*
 * Downloads a file from GitHub over HTTPS into a per-user cache folder named by its expected
 * SHA-256 and returns the cached path. Fetch first validates the URL and the hash. It reuses a
 * cached copy only if rehashing it matches. Otherwise it follows redirects by hand, checking every
 * hop's host, and streams the body into a ".part" file while hashing and counting bytes. The file
 * is moved into place only when the digest matches. Both HashFile and Fetch produce uppercase hex
 * without separators, which is why the expected hash is always uppercased before comparing.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

// Завантаження файлів модпаку лише з довірених джерел, із перевіркою контрольної суми й кешем.
internal static class RemoteFiles
{
    /// <summary>
    /// Hard ceiling on downloaded bytes; a positive expectedSize can only lower it.
    /// </summary>
    public const long MaxBytes = 1992294400L;

    private static bool TrustedHost(Uri uri)
    {
        string host = uri.Host.ToLowerInvariant();
        // Accepts exact github.com or a subdomain of githubusercontent.com. The leading dot
        // rejects hosts that merely end in the same letters.
        return uri.Scheme == "https" && (host == "github.com" || host.EndsWith(".githubusercontent.com"));
    }

    public static string CacheDir
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Renrenor", "Modpack", "cache");
        }
    }

    public static string HashFile(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream file = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
    }

    public static string Fetch(string url, string sha256, Action<long, long> progress, long expectedSize = 0L)
    {
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !TrustedHost(uri))
            throw new InvalidDataException("Недовірене джерело файлу: " + url);
        if (string.IsNullOrEmpty(sha256) || !Regex.IsMatch(sha256, "^[0-9A-Fa-f]{64}$"))
            throw new InvalidDataException("У каталозі немає контрольної суми для " + url);

        Directory.CreateDirectory(CacheDir);
        // Because the key is the content hash, the same file requested from different URLs shares
        // one cache entry.
        string cached = Path.Combine(CacheDir, sha256.ToUpperInvariant() + ".bin");
        if (File.Exists(cached))
        {
            // A cached file whose content no longer matches is deleted and downloaded again.
            if (HashFile(cached) == sha256.ToUpperInvariant()) return cached;
            File.Delete(cached);
        }

        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // With expectedSize 5000 the limit is 5000. With 0 or a negative value it is MaxBytes.
        long limit = expectedSize > 0L ? Math.Min(MaxBytes, expectedSize) : MaxBytes;
        string part = cached + ".part";
        try
        {
            HttpWebResponse final = null;
            Uri current = uri;
            int redirects = 0;
            while (true)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
                request.Timeout = 30000;
                request.ReadWriteTimeout = 120000;
                request.AllowAutoRedirect = false;
                request.UserAgent = "Renrenor-Modpack/0.0.45";
                // With automatic redirects off, a 3xx comes back as a normal response, while 4xx
                // and 5xx statuses throw WebException.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                int status = (int)response.StatusCode;
                if (status >= 300 && status < 400)
                {
                    string location = response.Headers["Location"];
                    response.Close();
                    Uri next;
                    // The counter is checked before it is incremented, so five redirects are
                    // followed and a sixth 3xx throws. A relative Location is resolved against the
                    // current URI.
                    if (redirects >= 5 || location == null || !Uri.TryCreate(current, location, out next) || !TrustedHost(next))
                        throw new InvalidDataException("Неочікуване джерело файлу: " + (location ?? "?"));
                    current = next;
                }
                else
                {
                    final = response;
                    break;
                }
                redirects++;
            }

            using (HttpWebResponse response = final)
            {
                // Only exactly 200 is accepted, so statuses such as 204 or 206 are rejected.
                if (response.StatusCode != HttpStatusCode.OK || !TrustedHost(response.ResponseUri))
                    throw new InvalidDataException("Неочікуване джерело файлу: " + response.ResponseUri.Host);
                // ContentLength is -1 when the server omits it. The upfront check then passes,
                // only the running count enforces the limit, and progress receives -1 as the
                // total.
                long total = response.ContentLength;
                long done = 0L;
                if (total > limit)
                    throw new InvalidDataException("Файл завеликий: " + url);
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(part))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] buffer = new byte[262144];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        // The hash is fed the same bytes that were written, so the file never has
                        // to be read back.
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        done += read;
                        if (done > limit)
                            throw new InvalidDataException("Файл завеликий: " + url);
                        if (progress != null) progress(done, total);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (BitConverter.ToString(sha.Hash).Replace("-", "") != sha256.ToUpperInvariant())
                        throw new InvalidDataException("Контрольна сума не збігається: " + url);
                }
            }
            // This is reached only after the digest matched. If the target already exists, the
            // move fails and is rewrapped by the IOException handler.
            File.Move(part, cached);
            return cached;
        }
        catch (WebException ex)
        {
            throw new IOException("Не вдалося завантажити файл (перевір інтернет): "
                + Path.GetFileName(uri.AbsolutePath) + " — " + ex.Message);
        }
        catch (IOException ex)
        {
            // InvalidDataException is not an IOException, so validation failures pass through
            // unwrapped.
            throw new IOException("Завантаження обірвалося (перевір інтернет і спробуй ще раз): "
                + Path.GetFileName(uri.AbsolutePath) + " — " + ex.Message);
        }
        finally
        {
            // Runs on success too, but by then the part file has been moved and no longer exists.
            if (File.Exists(part)) File.Delete(part);
        }
    }
}
