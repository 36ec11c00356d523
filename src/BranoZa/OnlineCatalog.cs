/*
 * Fetches a package catalog from a configured server, checks every entry, and downloads asset
 * bytes. It then writes those bytes into the game folder's custom.img archive, makes a timestamped
 * backup first, and keeps a tab-separated record of what was installed. OnlineCatalogService
 * resolves the server base URL on each call, so GetCatalogAsync and DownloadAssetAsync only accept
 * asset URLs with that server's scheme, host and port. OnlinePackageInstaller.Install takes a
 * catalog package plus the two downloaded byte arrays, and re-checks their headers and SHA-256
 * hashes before touching the archive. If any step after the backup fails, the archive and state
 * file are put back and the error is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BranoZa
{
    /// <summary>
    /// Holds no state, so every public call re-reads the server setting and re-applies the TLS
    /// flag, and a changed importer-server.txt takes effect on the next call.
    /// </summary>
    internal static class OnlineCatalogService
    {
        public const string DefaultServerUrl = "https://catalog.example";
        /// <summary>
        /// Equals 268,435,456 bytes and is used both for the sizes declared in the catalog and for
        /// the actual downloaded length.
        /// </summary>
        private const int MaximumAssetBytes = 256 * 1024 * 1024;

        /// <summary>
        /// Rejects the whole catalog if any single entry fails ValidatePackage, and returns the
        /// entries sorted by type, then by name, ignoring case.
        /// </summary>
        public static async Task<List<OnlinePackage>> GetCatalogAsync(string channel)
        {
            EnsureTls12();
            string baseUrl = GetBaseUrl();
            // The channel is percent-escaped, so "beta test" becomes "beta%20test" and cannot add
            // extra query parameters.
            Uri endpoint = new Uri(baseUrl + "/api/v1/catalog?channel=" + Uri.EscapeDataString(channel));
            string json;
            using (WebClient client = NewClient())
                json = await client.DownloadStringTaskAsync(endpoint);
            // The text is re-encoded as UTF-8 because DataContractJsonSerializer reads from a
            // stream, not from a string.
            using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(OnlineCatalogResponse));
                OnlineCatalogResponse response = serializer.ReadObject(stream) as OnlineCatalogResponse;
                // A null result, or a body without a packages list, yields an empty catalog
                // instead of an error.
                List<OnlinePackage> packages = response == null || response.Packages == null
                    ? new List<OnlinePackage>() : response.Packages;
                // This is checked before validation, so an oversized catalog fails without any
                // entry being validated; exactly 500 entries is still accepted.
                if (packages.Count > 500)
                    throw new InvalidDataException("The catalog contains too many packages.");
                foreach (OnlinePackage package in packages)
                    ValidatePackage(package, baseUrl);
                return packages.OrderBy(p => p.Type, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>
        /// The URL must match the base URL's scheme, host and port before any request is made; the
        /// size limit is only checked after the whole body has arrived.
        /// </summary>
        public static async Task<byte[]> DownloadAssetAsync(string assetUrl)
        {
            EnsureTls12();
            string baseUrl = GetBaseUrl();
            Uri endpoint = EnsureTrustedUrl(assetUrl, baseUrl);
            byte[] data;
            using (WebClient client = NewClient())
                data = await client.DownloadDataTaskAsync(endpoint);
            // An empty body is treated as an error, so Install never receives a zero-length asset
            // from here.
            if (data == null || data.Length == 0)
                throw new InvalidDataException("The server returned an empty asset.");
            if (data.Length > MaximumAssetBytes)
                throw new InvalidDataException("The downloaded asset exceeds the 256 MB safety limit.");
            return data;
        }

        /// <summary>
        /// Creates a new client per call, and callers dispose it in a using block; the Accept
        /// header prefers JSON, then binary, then anything.
        /// </summary>
        private static WebClient NewClient()
        {
            WebClient client = new WebClient();
            client.Encoding = System.Text.Encoding.UTF8;
            client.Headers[HttpRequestHeader.UserAgent] = "BranoZa/16 Windows";
            client.Headers[HttpRequestHeader.Accept] = "application/json, application/octet-stream;q=0.9, */*;q=0.8";
            return client;
        }

        /// <summary>
        /// Throws InvalidDataException on the first rule that fails, in this order: identity, name,
        /// target name, target ID, version, hashes, sizes, URLs. Names longer than 80 characters
        /// are rejected.
        /// </summary>
        private static void ValidatePackage(OnlinePackage package, string baseUrl)
        {
            if (package == null || string.IsNullOrWhiteSpace(package.Id) ||
                string.IsNullOrWhiteSpace(package.ReleaseId))
                throw new InvalidDataException("A catalog package is missing its identity.");
            if (string.IsNullOrWhiteSpace(package.Name) || package.Name.Length > 80)
                throw new InvalidDataException("A catalog package has an invalid name.");
            // Allows only 1 to 20 letters, digits or underscores, because the target name becomes
            // a file name inside the archive; a null value is treated as empty and fails.
            if (!Regex.IsMatch(package.TargetName ?? string.Empty, "^[a-zA-Z0-9_]{1,20}$"))
                throw new InvalidDataException(package.Name + " has an invalid target model name.");
            // The type decides the allowed ID range, both ends inclusive: "vehicle" needs 400 to
            // 611 and "skin" needs 0 to 311. Any other type is rejected, and a skin with ID 312
            // also fails.
            bool validTarget = string.Equals(package.Type, "vehicle", StringComparison.OrdinalIgnoreCase)
                ? package.TargetId >= 400 && package.TargetId <= 611
                : string.Equals(package.Type, "skin", StringComparison.OrdinalIgnoreCase)
                    && package.TargetId >= 0 && package.TargetId <= 311;
            if (!validTarget)
                throw new InvalidDataException(package.Name + " has an invalid target model ID.");
            // Accepts three dot-separated numbers with an optional hyphen suffix, such as "1.2.3"
            // or "1.2.3-rc.1"; "1.2" fails.
            if (!Regex.IsMatch(package.Version ?? string.Empty, "^[0-9]+\\.[0-9]+\\.[0-9]+(?:-[a-zA-Z0-9.-]+)?$"))
                throw new InvalidDataException(package.Name + " has an invalid version.");
            // Each hash must be exactly 64 hex digits, the length of a SHA-256 digest in hex;
            // either letter case passes because Install compares ignoring case.
            if (!Regex.IsMatch(package.DffSha256 ?? string.Empty, "^[a-fA-F0-9]{64}$")
                || !Regex.IsMatch(package.TxdSha256 ?? string.Empty, "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException(package.Name + " has invalid fingerprints.");
            if (package.DffSize <= 0 || package.TxdSize <= 0
                || package.DffSize > MaximumAssetBytes || package.TxdSize > MaximumAssetBytes)
                throw new InvalidDataException(package.Name + " has invalid asset sizes.");
            EnsureTrustedUrl(package.DffUrl, baseUrl);
            EnsureTrustedUrl(package.TxdUrl, baseUrl);
        }

        private static Uri EnsureTrustedUrl(string value, string baseUrl)
        {
            Uri server = new Uri(baseUrl);
            Uri candidate;
            if (!Uri.TryCreate(value, UriKind.Absolute, out candidate))
                throw new InvalidDataException("The catalog contains an invalid download URL.");
            if (!string.Equals(server.Scheme, candidate.Scheme, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(server.Host, candidate.Host, StringComparison.OrdinalIgnoreCase)
                || server.Port != candidate.Port)
                throw new InvalidDataException("The catalog tried to use an untrusted download host.");
            return candidate;
        }

        /// <summary>
        /// Uses importer-server.txt beside the executable if it exists, otherwise the default. Only
        /// an absolute https URL, or an http URL to a loopback host, is accepted.
        /// </summary>
        private static string GetBaseUrl()
        {
            string url = DefaultServerUrl;
            string configured = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "importer-server.txt");
            if (File.Exists(configured))
                url = File.ReadAllText(configured).Trim().TrimEnd('/');
            Uri parsed;
            if (!Uri.TryCreate(url, UriKind.Absolute, out parsed))
                throw new InvalidDataException("The importer server URL is invalid.");
            bool loopback = parsed.IsLoopback && string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase);
            if (!loopback && !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The importer server must use HTTPS.");
            return parsed.GetLeftPart(UriPartial.Authority);
        }

        private static void EnsureTls12()
        {
            // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }

    /// <summary>
    /// Writes verified assets into the archive and keeps the installed-packages state file in step
    /// with it.
    /// </summary>
    internal static class OnlinePackageInstaller
    {
        /// <summary>
        /// Uses the same pattern as the catalog check and applies it again, because Install can be
        /// called with any package object.
        /// </summary>
        private static readonly Regex SafeModel = new Regex("^[a-zA-Z0-9_]{1,20}$", RegexOptions.Compiled);

        /// <summary>
        /// Returns the path of the backup directory made for this install. Every input check runs
        /// before the disk is changed, and the backup is made before the try block so that the
        /// catch can restore from it.
        /// </summary>
        public static string Install(string gamePath, OnlinePackage package, byte[] dff, byte[] txd)
        {
            if (!ImporterService.LooksLikeGameDirectory(gamePath))
                throw new DirectoryNotFoundException("The GTA folder is invalid.");
            if (package == null || !SafeModel.IsMatch(package.TargetName ?? string.Empty))
                throw new InvalidDataException("The package target model is invalid.");
            // The first four bytes of each asset, read as a UInt32, must equal the expected value
            // for its kind.
            ValidateChunk(dff, 0x10, "DFF");
            ValidateChunk(txd, 0x16, "TXD");
            // Hash returns uppercase hex, so the comparison ignores case to match hashes that the
            // catalog gives in lowercase.
            if (!string.Equals(Hash(dff), package.DffSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("DFF verification failed. The download was not installed.");
            if (!string.Equals(Hash(txd), package.TxdSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("TXD verification failed. The download was not installed.");

            string sampDirectory = Path.Combine(gamePath, "SAMP");
            string archivePath = Path.Combine(sampDirectory, "custom.img");
            if (!File.Exists(archivePath))
                throw new FileNotFoundException("SAMP\\custom.img is missing.", archivePath);
            string statePath = GetStatePath(gamePath);
            bool hadState = File.Exists(statePath);
            // The folder name is the local time down to milliseconds plus "-online", so repeated
            // installs get separate folders unless they start in the same millisecond.
            string backupDirectory = Path.Combine(sampDirectory, "BranoZa Backups",
                DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture) + "-online");
            Directory.CreateDirectory(backupDirectory);
            File.Copy(archivePath, Path.Combine(backupDirectory, "custom.img"), true);
            // The empty .absent marker records, for a manual restore, that no state file existed
            // before this install.
            if (hadState)
                File.Copy(statePath, Path.Combine(backupDirectory, "installed-packages.tsv"), true);
            else
                File.WriteAllText(Path.Combine(backupDirectory, "installed-packages.absent"), string.Empty);
            try
            {
                ImgArchive archive = ImgArchive.Read(archivePath);
                // Entry names are the lowercase target name plus an extension, so "Abc_1" becomes
                // "abc_1.dff" and "abc_1.txd".
                archive.Upsert(package.TargetName.ToLowerInvariant() + ".dff", dff);
                archive.Upsert(package.TargetName.ToLowerInvariant() + ".txd", txd);
                // The archive is written before the state file, so if writing the state fails, the
                // catch still reverts the archive.
                archive.WriteAtomic(archivePath);
                Dictionary<string, InstalledOnlinePackage> installed = LoadInstalled(gamePath);
                // Removes any earlier entry for the same target under any ID, so the state holds
                // one package per target. ToList copies the IDs first because the dictionary
                // cannot change while it is being enumerated.
                foreach (string replaced in installed.Values.Where(p => string.Equals(p.TargetName, package.TargetName, StringComparison.OrdinalIgnoreCase)).Select(p => p.Id).ToList())
                    installed.Remove(replaced);
                // Indexing by ID also replaces an older record with the same ID; the install time
                // is stored in UTC round-trip format.
                installed[package.Id] = new InstalledOnlinePackage { Id = package.Id, Name = package.Name,
                    Type = package.Type, TargetName = package.TargetName, Version = package.Version,
                    InstalledAt = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) };
                WriteInstalled(statePath, installed.Values);
                File.WriteAllText(Path.Combine(backupDirectory, "RESTORE.txt"), "Close GTA and restore custom.img to SAMP\\custom.img. Restore installed-packages.tsv too, or delete the current state file if installed-packages.absent is present.\r\n", System.Text.Encoding.UTF8);
                File.WriteAllText(Path.Combine(backupDirectory, "PACKAGE.txt"), package.Name + "\r\nVersion: " + package.Version + "\r\nTarget: " + package.TargetName + " (ID " + package.TargetId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")\r\nDFF SHA-256: " + package.DffSha256 + "\r\nTXD SHA-256: " + package.TxdSha256 + "\r\n", System.Text.Encoding.UTF8);
                return backupDirectory;
            }
            catch
            {
                // Restores from the copies made before the try. When there was no prior state
                // file, the new one is deleted instead. The original exception is then rethrown
                // and the backup folder stays on disk.
                ImporterService.TryRestore(Path.Combine(backupDirectory, "custom.img"), archivePath);
                if (hadState) ImporterService.TryRestore(Path.Combine(backupDirectory, "installed-packages.tsv"), statePath);
                else ImporterService.TryDelete(statePath);
                throw;
            }
        }

        /// <summary>
        /// Returns an empty, case-insensitive map when the folder does not look like a game
        /// directory or when no state file exists.
        /// </summary>
        public static Dictionary<string, InstalledOnlinePackage> LoadInstalled(string gamePath)
        {
            Dictionary<string, InstalledOnlinePackage> result = new Dictionary<string, InstalledOnlinePackage>(StringComparer.OrdinalIgnoreCase);
            if (!ImporterService.LooksLikeGameDirectory(gamePath))
                return result;
            string statePath = GetStatePath(gamePath);
            if (!File.Exists(statePath))
                return result;
            // Skip(1) drops the header row that WriteInstalled writes. Rows with fewer than six
            // columns or a blank ID are ignored, and a later row with the same ID replaces an
            // earlier one.
            foreach (string line in File.ReadAllLines(statePath, System.Text.Encoding.UTF8).Skip(1))
            {
                string[] column = line.Split('\t');
                if (column.Length >= 6 && !string.IsNullOrWhiteSpace(column[0]))
                    result[column[0]] = new InstalledOnlinePackage { Id = column[0], Name = column[1],
                        Type = column[2], TargetName = column[3], Version = column[4], InstalledAt = column[5] };
            }
            return result;
        }

        /// <summary>
        /// Rewrites the whole file from the given records, sorted by name, with a header row and
        /// CRLF line endings.
        /// </summary>
        private static void WriteInstalled(string path, IEnumerable<InstalledOnlinePackage> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.Text.StringBuilder builder = new System.Text.StringBuilder("id\tname\ttype\ttarget\tversion\tinstalled_at\r\n");
            // Clean is applied to every field so that no value can add a column or a row that
            // LoadInstalled would then split differently.
            foreach (InstalledOnlinePackage package in values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                builder.Append(Clean(package.Id)).Append('\t').Append(Clean(package.Name)).Append('\t')
                    .Append(Clean(package.Type)).Append('\t').Append(Clean(package.TargetName)).Append('\t')
                    .Append(Clean(package.Version)).Append('\t').Append(Clean(package.InstalledAt)).Append("\r\n");
            ImporterService.WriteAtomic(path, builder.ToString());
        }

        private static string GetStatePath(string gamePath)
        {
            return Path.Combine(gamePath, "SAMP", "BranoZa", "installed-packages.tsv");
        }

        private static void ValidateChunk(byte[] data, uint expected, string kind)
        {
            // Also rejects null and anything shorter than 12 bytes, so BitConverter never reads
            // past the end of the array.
            if (data == null || data.Length < 12 || BitConverter.ToUInt32(data, 0) != expected)
                throw new InvalidDataException("Downloaded " + kind + " failed RenderWare validation.");
        }

        /// <summary>
        /// Returns the digest as 64 uppercase hex digits, with the dashes from
        /// BitConverter.ToString removed.
        /// </summary>
        private static string Hash(byte[] data)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Turns each tab, CR or LF into a space, and null into an empty string.
        /// </summary>
        private static string Clean(string value)
        {
            return Regex.Replace(value ?? string.Empty, "[\\t\\r\\n]", " ");
        }
    }
}
