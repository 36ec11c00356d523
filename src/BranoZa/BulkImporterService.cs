/*
 * Finds PWN floor definitions in a folder, turns their CreateDynamicObject calls into floor
 * records, and writes those placements into the game's SAMP files. Scan reads each .pwn file and
 * takes its interior ID from a header comment or the filename. It then parses the placements,
 * drops byte-identical duplicates, assigns consecutive model IDs and short unique names, and, when
 * the game folder is usable, checks each placement's model ID against the game's IDE definitions.
 * Install takes such records and backs up the target files. It strips earlier BLI entries and
 * matching archive entries, then appends one IPL inst row per placement in area 500. Scan collects
 * problems in a BulkScan instead of throwing, while Install throws after restoring its backup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BranoZa
{
    /// <summary>
    /// Holds one floor source file found by Scan: the PWN path, the .dff, .txd and .col paths built
    /// from the same stem, the interior ID, and the parsed placements. It also holds the model ID
    /// and name that Scan assigns after deduplication.
    /// </summary>
    public sealed class BulkFloorRecord
    {
        public string Stem, PwnPath, DffPath, TxdPath, ColPath, ModelName;
        /// <summary>
        /// Interior is -1 or greater. ModelId is startId plus the record's position after sorting,
        /// and SourceObjectCount equals the number of placements.
        /// </summary>
        public int Interior, ModelId, SourceObjectCount, Collisions;
        /// <summary>
        /// Interior ID, a colon, and the uppercase hex SHA-256 of the PWN bytes; Scan groups on
        /// this to find duplicate packages.
        /// </summary>
        public string PackageHash;
        /// <summary>
        /// Arithmetic mean of the placement coordinates, e.g. placements at X 10 and X 20 give X
        /// 15.
        /// </summary>
        public double X, Y, Z;
        public List<SourcePlacement> Placements = new List<SourcePlacement>();
        public bool Include = true;
    }

    /// <summary>
    /// Result of Scan: records plus accumulated messages. Scan keeps going after most problems, so
    /// Records can be non-empty even when IsValid is false.
    /// </summary>
    public sealed class BulkScan
    {
        public List<BulkFloorRecord> Records = new List<BulkFloorRecord>();
        public List<string> Errors = new List<string>(), Warnings = new List<string>();
        /// <summary>
        /// Only Errors count here; warnings about ignored duplicates or unrelated files leave a
        /// scan valid.
        /// </summary>
        public bool IsValid { get { return Errors.Count == 0; } }
    }

    internal static class BulkImporterService
    {
        /// <summary>
        /// Numbers parsed or written with this use '.' as the decimal separator regardless of the
        /// machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Filename form of the interior ID, e.g. 'floor_intID_12' gives 12. It takes unsigned
        /// digits only, so a filename cannot express -1.
        /// </summary>
        private static readonly Regex InteriorPattern = new Regex("intID_(?<id>\\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Header form, matched on any line because of Multiline, e.g. '// interior id -1'. It
        /// accepts a sign and takes priority over the filename.
        /// </summary>
        private static readonly Regex HeaderInteriorPattern = new Regex(@"^\s*//\s*interior\s+id\s+(?<id>[+-]?\d+)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Captures the model ID and the next six numeric arguments (position, then rotation) of a
        /// CreateDynamicObject call; later arguments are ignored. Numbers need a leading digit and
        /// no exponent, so a call written with '.5' or '1e3' does not match at all.
        /// </summary>
        private static readonly Regex ObjectPattern = new Regex(@"CreateDynamicObject\s*\(\s*(?<model>\d+)\s*,\s*(?<x>[+-]?\d+(?:\.\d+)?)\s*,\s*(?<y>[+-]?\d+(?:\.\d+)?)\s*,\s*(?<z>[+-]?\d+(?:\.\d+)?)\s*,\s*(?<rx>[+-]?\d+(?:\.\d+)?)\s*,\s*(?<ry>[+-]?\d+(?:\.\d+)?)\s*,\s*(?<rz>[+-]?\d+(?:\.\d+)?)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Validates the game folder and collects floor records from folder; startId becomes the
        /// model ID of the first record. Most problems are added to the result's Errors, but a
        /// missing folder ends the scan at once.
        /// </summary>
        public static BulkScan Scan(string folder, int startId, int endId, bool recursive, string gamePath)
        {
            var result = new BulkScan();
            if (!Directory.Exists(folder))
            {
                result.Errors.Add("Bulk floor folder does not exist.");
                return result;
            }
            // A bad game folder is recorded but the scan still runs, so the caller also sees
            // source-file problems. The native-model check further down is skipped in this case.
            if (!ImporterService.LooksLikeGameDirectory(gamePath))
            {
                result.Errors.Add("GTA folder must contain gta_sa.exe and a SAMP folder.");
            }
            else
            {
                string sampDir = Path.Combine(gamePath, "SAMP");
                foreach (string required in new[] { "custom.img", "SAMP.ide", "CUSTOM.ide", "SAMP.ipl" })
                    if (!File.Exists(Path.Combine(sampDir, required))) result.Errors.Add("SAMP\\" + required + " is missing.");
            }
            SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var pwnFiles = Directory.GetFiles(folder, "*.pwn", option);
            var parsedRecords = new List<BulkFloorRecord>();
            int ignoredUnrelatedPwn = 0;
            foreach (string pwn in pwnFiles)
            {
                string stem = Path.GetFileNameWithoutExtension(pwn);
                string parent = Path.GetDirectoryName(pwn);
                string dff = Path.Combine(parent, stem + ".dff");
                string txd = Path.Combine(parent, stem + ".txd");
                string col = Path.Combine(parent, stem + ".col");
                string source;
                // An unreadable file becomes an error for that stem, and the remaining files are
                // still scanned.
                try { source = File.ReadAllText(pwn); }
                catch (Exception ex) { result.Errors.Add(stem + ": " + ex.Message); continue; }

                Match headerMatch = HeaderInteriorPattern.Match(source);
                Match match = InteriorPattern.Match(stem);
                // The header wins when both forms exist. A file with neither form is counted as
                // unrelated and only produces a warning.
                Match authoritativeMatch = headerMatch.Success ? headerMatch : match;
                if (!authoritativeMatch.Success)
                {
                    ignoredUnrelatedPwn++;
                    continue;
                }

                int interior;
                // Rejects values below -1, and also digit strings too large for int, which fail
                // TryParse and get the same message.
                if (!int.TryParse(authoritativeMatch.Groups["id"].Value, NumberStyles.AllowLeadingSign, Inv, out interior) || interior < -1)
                {
                    result.Errors.Add("Interior ID in '" + stem + "' must be -1 or greater.");
                    continue;
                }
                // When both sources exist they must agree, e.g. header '// interior id 2' inside
                // 'x_intID_3.pwn' is an error. If the filename digits overflow int, TryParse fails
                // and the header value is used without comparison.
                if (headerMatch.Success && match.Success)
                {
                    int filenameInterior;
                    if (int.TryParse(match.Groups["id"].Value, NumberStyles.None, Inv, out filenameInterior) && filenameInterior != interior)
                    {
                        result.Errors.Add(stem + ": header interior ID " + interior.ToString(Inv) + " conflicts with filename interior ID " + filenameInterior.ToString(Inv) + ".");
                        continue;
                    }
                }

                List<SourcePlacement> placements;
                // int.Parse or double.Parse inside can throw, e.g. on an oversized model ID; that
                // becomes an error for this file only.
                try { placements = ParsePlacements(source); }
                catch (Exception ex) { result.Errors.Add(stem + ": " + ex.Message); continue; }
                // This check is also what protects the Average calls below, which throw on an
                // empty sequence.
                if (placements.Count == 0) { result.Errors.Add("No CreateDynamicObject coordinates found in " + Path.GetFileName(pwn) + "."); continue; }

                // The centre X/Y/Z is the mean of all placements. The hash covers only the PWN
                // bytes, so two identical PWN files with the same interior collapse into one
                // record even if their .dff, .txd or .col siblings differ.
                var record = new BulkFloorRecord
                {
                    Stem = stem,
                    Interior = interior,
                    PwnPath = pwn,
                    DffPath = dff,
                    TxdPath = txd,
                    ColPath = col,
                    SourceObjectCount = placements.Count,
                    X = placements.Average(p => p.X),
                    Y = placements.Average(p => p.Y),
                    Z = placements.Average(p => p.Z),
                    PackageHash = interior.ToString(Inv) + ":" + HashPackage(pwn)
                };
                record.Placements.AddRange(placements);
                parsedRecords.Add(record);
            }

            // Keeps one record per PackageHash: first one whose stem starts with 'floor_', then
            // the longest stem, and any remaining tie goes to the first in enumeration order. The
            // kept records are sorted by interior, then by stem, and that order decides the model
            // IDs below.
            List<BulkFloorRecord> records = parsedRecords
                .GroupBy(r => r.PackageHash, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderByDescending(r => Path.GetFileNameWithoutExtension(r.PwnPath).StartsWith("floor_", StringComparison.OrdinalIgnoreCase))
                    .ThenByDescending(r => Path.GetFileNameWithoutExtension(r.PwnPath).Length).First())
                .OrderBy(r => r.Interior).ThenBy(r => Path.GetFileNameWithoutExtension(r.PwnPath), StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Every removed record was a hash duplicate, so the count difference is exactly the
            // number dropped.
            int duplicateCount = parsedRecords.Count - records.Count;
            if (duplicateCount > 0) result.Warnings.Add("Ignored " + duplicateCount.ToString(Inv) + " byte-identical duplicate floor package(s) found in subfolders.");
            if (ignoredUnrelatedPwn > 0) result.Warnings.Add("Ignored " + ignoredUnrelatedPwn.ToString(Inv) + " unrelated PWN file(s) without a '// interior id N' header or intID_<number> filename.");
            // Also raised when every .pwn file was unrelated or failed, not only when the folder
            // holds no .pwn files.
            if (records.Count == 0) result.Errors.Add("No PWN floor definitions were found.");

            // Shared across all records so that MakeUniqueModelName adds numeric suffixes to
            // clashing names.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BulkFloorRecord record in records)
            {
                // Consecutive IDs in sorted order, e.g. startId 19000 gives 19000, 19001 and 19002
                // for three records.
                record.ModelId = startId + result.Records.Count;
                record.ModelName = MakeUniqueModelName(Path.GetFileNameWithoutExtension(record.PwnPath), record.Interior, usedNames);
                result.Records.Add(record);
            }
            // The folder is checked again because the earlier check only added an error. Without
            // SAMP.ide the lookup is skipped.
            if (ImporterService.LooksLikeGameDirectory(gamePath) && File.Exists(Path.Combine(gamePath, "SAMP", "SAMP.ide")))
            {
                try
                {
                    // One error is added per placement with an unknown ID, so a missing ID used
                    // five times yields five errors.
                    var native = LoadNativeModelNames(gamePath);
                    foreach (BulkFloorRecord record in result.Records)
                        foreach (SourcePlacement placement in record.Placements)
                            if (!native.ContainsKey(placement.ModelId))
                                result.Errors.Add(Path.GetFileName(record.PwnPath) + " references unknown native model ID " + placement.ModelId.ToString(Inv) + ".");
                }
                catch (Exception ex) { result.Errors.Add("Native GTA model definitions cannot be read: " + ex.Message); }
            }
            return result;
        }

        /// <summary>
        /// Returns one placement per CreateDynamicObject match, in source order; text with no
        /// matches gives an empty list. Parse failures throw to the caller.
        /// </summary>
        private static List<SourcePlacement> ParsePlacements(string text)
        {
            var result = new List<SourcePlacement>();
            foreach (Match m in ObjectPattern.Matches(text))
                result.Add(new SourcePlacement
                {
                    ModelId = int.Parse(m.Groups["model"].Value, Inv),
                    X = double.Parse(m.Groups["x"].Value, Inv),
                    Y = double.Parse(m.Groups["y"].Value, Inv),
                    Z = double.Parse(m.Groups["z"].Value, Inv),
                    RotX = double.Parse(m.Groups["rx"].Value, Inv),
                    RotY = double.Parse(m.Groups["ry"].Value, Inv),
                    RotZ = double.Parse(m.Groups["rz"].Value, Inv)
                });
            return result;
        }

        /// <summary>
        /// Hashes the given files in order, writing byte 255 after each one so the boundary between
        /// files affects the hash. Returns 64 uppercase hex characters with the dashes removed; an
        /// unreadable file throws.
        /// </summary>
        private static string HashPackage(params string[] paths)
        {
            using (SHA256 sha = SHA256.Create())
            using (MemoryStream memory = new MemoryStream())
            {
                foreach (string path in paths)
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    memory.Write(bytes, 0, bytes.Length);
                    memory.WriteByte(255);
                }
                return BitConverter.ToString(sha.ComputeHash(memory.ToArray())).Replace("-", "");
            }
        }

        /// <summary>
        /// Builds a name of at most 19 characters from 'fl_', the interior (a negative one written
        /// as 'm' plus its magnitude), '_' and a base name taken from the stem. E.g. stem
        /// 'house_int_kitchen' with interior 5 gives prefix 'fl_5_', which leaves 14 characters for
        /// the normalised 'kitchen'. Interior -1 gives prefix 'fl_m1_'. Stems that match neither
        /// pattern use 'floor'.
        /// </summary>
        private static string MakeUniqueModelName(string stem, int interiorId, HashSet<string> used)
        {
            Match match = Regex.Match(stem, "_int_(?<name>.+)$", RegexOptions.IgnoreCase);
            // Fallback form, e.g. 'int_lobby_floors' gives 'lobby'; the lazy group lets the
            // optional '_floors' fall outside the name.
            if (!match.Success) match = Regex.Match(stem, "^int_(?<name>.+?)(?:_floors)?$", RegexOptions.IgnoreCase);
            string baseName = match.Success ? ImporterService.NormalizeName(match.Groups["name"].Value) : "floor";
            string prefix = "fl_" + (interiorId < 0 ? "m" + Math.Abs(interiorId).ToString(Inv) : interiorId.ToString(Inv)) + "_";
            // With the largest int interior, the prefix is 14 characters, which leaves 5 for the
            // base name.
            int available = Math.Max(1, 19 - prefix.Length);
            if (baseName.Length > available) baseName = baseName.Substring(0, available).TrimEnd('_');
            string candidate = prefix + baseName;
            int suffix = 2;
            // On a clash, appends '_2', '_3' and so on to the unsuffixed name. The name is cut
            // first so the total stays within 19, e.g. a 19-character name is cut to 17 and
            // becomes '..._2'; TrimEnd can shorten it further.
            while (used.Contains(candidate))
            {
                string suffixText = "_" + suffix.ToString(Inv);
                candidate = prefix + baseName;
                if (candidate.Length + suffixText.Length > 19)
                    candidate = candidate.Substring(0, 19 - suffixText.Length).TrimEnd('_');
                candidate += suffixText;
                suffix++;
            }
            // Recording the name here is what makes later calls avoid it.
            used.Add(candidate);
            return candidate;
        }

        /// <summary>
        /// Writes the native placements of records into SAMP.ipl and returns the backup folder
        /// path. It needs at least one record and existing custom.img, SAMP.ide, CUSTOM.ide and
        /// SAMP.ipl, otherwise it throws before anything is copied. Any failure after the backup is
        /// made restores the targets and rethrows.
        /// </summary>
        public static string Install(string gamePath, IList<BulkFloorRecord> records, double drawDistance)
        {
            if (records == null || records.Count == 0) throw new InvalidOperationException("No floors were selected.");
            string sampDir = Path.Combine(gamePath, "SAMP");
            string imgPath = Path.Combine(sampDir, "custom.img");
            string idePath = Path.Combine(sampDir, "SAMP.ide");
            string customIdePath = Path.Combine(sampDir, "CUSTOM.ide");
            string iplPath = Path.Combine(sampDir, "SAMP.ipl");
            string externalCollisionPath = ImporterService.GetExternalCollisionPath(gamePath);
            string externalCollisionLoaderPath = ImporterService.GetExternalCollisionLoaderPath(gamePath);
            // Existence is captured before any change so the catch block knows whether to restore
            // or delete each optional file.
            bool externalCollisionExists = File.Exists(externalCollisionPath);
            bool externalCollisionLoaderExists = File.Exists(externalCollisionLoaderPath);
            string cleoScriptPath = Path.Combine(gamePath, "cleo", "GalvoRixInvisibleFloors.cs");
            bool cleoScriptExists = File.Exists(cleoScriptPath);
            foreach (string required in new[] { imgPath, idePath, customIdePath, iplPath })
                if (!File.Exists(required)) throw new FileNotFoundException("Required target file is missing.", required);
            // A folder name in local time down to milliseconds keeps repeated runs in separate
            // backup folders.
            string backup = Path.Combine(sampDir, "BranoZa Backups", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", Inv) + "-bulk");
            Directory.CreateDirectory(backup);
            File.Copy(imgPath, Path.Combine(backup, "custom.img"), true);
            File.Copy(idePath, Path.Combine(backup, "SAMP.ide"), true);
            File.Copy(customIdePath, Path.Combine(backup, "CUSTOM.ide"), true);
            File.Copy(iplPath, Path.Combine(backup, "SAMP.ipl"), true);
            // An empty '.absent' marker records that the optional file did not exist before the
            // run.
            if (externalCollisionExists) File.Copy(externalCollisionPath, Path.Combine(backup, "modloader-bl_floors.col"), true);
            else File.WriteAllText(Path.Combine(backup, "modloader-bl_floors.absent"), string.Empty);
            if (externalCollisionLoaderExists) File.Copy(externalCollisionLoaderPath, Path.Combine(backup, "modloader-loader.txt"), true);
            else File.WriteAllText(Path.Combine(backup, "modloader-loader.absent"), string.Empty);
            if (cleoScriptExists) File.Copy(cleoScriptPath, Path.Combine(backup, "GalvoRixInvisibleFloors.cs"), true);
            else File.WriteAllText(Path.Combine(backup, "GalvoRixInvisibleFloors.absent"), string.Empty);

            try
            {
                ImgArchive archive = ImgArchive.Read(imgPath);
                string ide = File.ReadAllText(idePath);
                string customIde = File.ReadAllText(customIdePath);
                string ipl = File.ReadAllText(iplPath);
                // Names to purge are this run's names plus any named by older '# BLI:name:N'
                // markers in the IPL, so earlier imports are cleaned up too. The pattern does not
                // match the '# BLI-NATIVE:' markers this method writes.
                var oldModelNames = new HashSet<string>(records.Select(r => r.ModelName), StringComparer.OrdinalIgnoreCase);
                foreach (Match match in Regex.Matches(ipl, @"(?im)^# BLI:(?<name>[^:\r\n]+):\d+\s*$"))
                    oldModelNames.Add(match.Groups["name"].Value.Trim());
                // Removes the shared collision entry and every .dff, .txd or .col entry whose base
                // name is in the purge set. No entries are added afterwards, so the archive only
                // loses entries.
                archive.Entries.RemoveAll(e => {
                    string ext = Path.GetExtension(e.Name);
                    return e.Name.Equals(ImporterService.SharedCollisionFileName, StringComparison.OrdinalIgnoreCase) ||
                        ((ext.Equals(".dff", StringComparison.OrdinalIgnoreCase) || ext.Equals(".txd", StringComparison.OrdinalIgnoreCase) || ext.Equals(".col", StringComparison.OrdinalIgnoreCase)) && oldModelNames.Contains(Path.GetFileNameWithoutExtension(e.Name)));
                });
                foreach (string oldName in oldModelNames) { ide = ImporterService.RemoveIdeModel(ide, oldName); customIde = ImporterService.RemoveIdeModel(customIde, oldName); }
                // Clears earlier marker rows so that running the import again does not duplicate
                // placements.
                ipl = RemoveBliPlacements(ipl);

                // Read from disk, so the result still reflects the IDE files before the in-memory
                // removals above.
                Dictionary<int, string> nativeNames = LoadNativeModelNames(gamePath);
                var reportCsv = new StringBuilder("source_model_id,source_model_name,filename_interior,ipl_area,x,y,z,rx,ry,rz,source_pwn\r\n");
                var commands = new StringBuilder("// Native GTA floor placements generated by GalvoRix Object Importer\r\n");
                // Records go in ModelId order and placements in source order, so the IPL rows, CSV
                // lines and CreateObject lines come out in the same sequence.
                foreach (BulkFloorRecord record in records.OrderBy(r => r.ModelId))
                {
                    for (int i = 0; i < record.Placements.Count; i++)
                    {
                        SourcePlacement placement = record.Placements[i];
                        string nativeName;
                        // An unresolved ID throws before any target file is written, and the catch
                        // then restores the untouched originals.
                        if (!nativeNames.TryGetValue(placement.ModelId, out nativeName))
                            throw new InvalidDataException("Cannot resolve native model name for ID " + placement.ModelId.ToString(Inv) + ".");
                        const int nativeIplArea = 500;
                        // i + 1 gives a 1-based index within the record, which goes into the
                        // marker line.
                        ipl = AppendNativePlacement(ipl, record, placement, nativeName, i + 1, nativeIplArea);
                        // Only the PWN path is quoted, with inner quotes doubled in the CSV way.
                        reportCsv.Append(placement.ModelId.ToString(Inv)).Append(',').Append(nativeName).Append(',').Append(record.Interior.ToString(Inv)).Append(',').Append(nativeIplArea.ToString(Inv)).Append(',')
                            .Append(ImporterService.F(placement.X)).Append(',').Append(ImporterService.F(placement.Y)).Append(',').Append(ImporterService.F(placement.Z)).Append(',')
                            .Append(ImporterService.F(placement.RotX)).Append(',').Append(ImporterService.F(placement.RotY)).Append(',').Append(ImporterService.F(placement.RotZ)).Append(',')
                            .Append('"').Append(record.PwnPath.Replace("\"", "\"\"")).Append("\"\r\n");
                        // Writes an equivalent CreateObject call with the given draw distance,
                        // saved to the backup folder as generated-createobjects.pwn.
                        commands.Append("CreateObject(").Append(placement.ModelId.ToString(Inv)).Append(", ").Append(ImporterService.F(placement.X)).Append(", ")
                            .Append(ImporterService.F(placement.Y)).Append(", ").Append(ImporterService.F(placement.Z)).Append(", ")
                            .Append(ImporterService.F(placement.RotX)).Append(", ").Append(ImporterService.F(placement.RotY)).Append(", ").Append(ImporterService.F(placement.RotZ))
                            .Append(", ").Append(ImporterService.F(drawDistance)).Append("); // interior ").Append(record.Interior.ToString(Inv)).Append("\r\n");
                    }
                }

                // All texts are built in memory first. The archive is written before the three
                // text files, and the optional external files are deleted only after those writes
                // succeed.
                archive.WriteAtomic(imgPath);
                ImporterService.WriteAtomic(idePath, ide);
                ImporterService.WriteAtomic(customIdePath, customIde);
                ImporterService.WriteAtomic(iplPath, ipl);
                ImporterService.TryDelete(externalCollisionPath);
                ImporterService.TryDelete(externalCollisionLoaderPath);
                ImporterService.TryDelete(cleoScriptPath);
                File.WriteAllText(Path.Combine(backup, "bulk-import-report.csv"), reportCsv.ToString(), new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(backup, "generated-createobjects.pwn"), commands.ToString(), new UTF8Encoding(false));
                File.WriteAllText(Path.Combine(backup, "RESTORE.txt"), "Native collision proxies installed in IPL area 500. No CLEO visibility script is used. Close GTA and restore the backed-up files to undo it.\r\n", Encoding.UTF8);
                return backup;
            }
            catch
            {
                // Copies back the four backed-up targets. Optional files that existed are
                // restored, and those that did not are deleted. The backup folder is kept, and the
                // original exception is rethrown.
                ImporterService.TryRestore(Path.Combine(backup, "custom.img"), imgPath);
                ImporterService.TryRestore(Path.Combine(backup, "SAMP.ide"), idePath);
                ImporterService.TryRestore(Path.Combine(backup, "CUSTOM.ide"), customIdePath);
                ImporterService.TryRestore(Path.Combine(backup, "SAMP.ipl"), iplPath);
                if (externalCollisionExists) ImporterService.TryRestore(Path.Combine(backup, "modloader-bl_floors.col"), externalCollisionPath);
                else ImporterService.TryDelete(externalCollisionPath);
                if (externalCollisionLoaderExists) ImporterService.TryRestore(Path.Combine(backup, "modloader-loader.txt"), externalCollisionLoaderPath);
                else ImporterService.TryDelete(externalCollisionLoaderPath);
                if (cleoScriptExists) ImporterService.TryRestore(Path.Combine(backup, "GalvoRixInvisibleFloors.cs"), cleoScriptPath);
                else ImporterService.TryDelete(cleoScriptPath);
                throw;
            }
        }

        /// <summary>
        /// Maps model ID to name from every *.ide file under data (recursively) and in SAMP (top
        /// level only). Any line whose first comma-separated field parses as an integer counts,
        /// e.g. '1234, name, ...' maps 1234 to 'name', while section headers fail that test. A
        /// later file overwrites an earlier one with the same ID, and read errors throw.
        /// </summary>
        private static Dictionary<int, string> LoadNativeModelNames(string gamePath)
        {
            var result = new Dictionary<int, string>();
            var ideFiles = new List<string>();
            string dataDir = Path.Combine(gamePath, "data");
            if (Directory.Exists(dataDir)) ideFiles.AddRange(Directory.GetFiles(dataDir, "*.ide", SearchOption.AllDirectories));
            string sampDir = Path.Combine(gamePath, "SAMP");
            if (Directory.Exists(sampDir)) ideFiles.AddRange(Directory.GetFiles(sampDir, "*.ide", SearchOption.TopDirectoryOnly));
            foreach (string file in ideFiles)
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] parts = line.Split(',');
                    int id;
                    if (parts.Length < 2 || !int.TryParse(parts[0].Trim(), out id)) continue;
                    result[id] = parts[1].Trim();
                }
            return result;
        }

        /// <summary>
        /// Removes each line starting with '# BLI:' or '# BLI-NATIVE:' together with the line right
        /// after it, unless that next line starts with '#'. The output uses CRLF if the input
        /// contained any, and ends with exactly one newline.
        /// </summary>
        private static string RemoveBliPlacements(string text)
        {
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            List<string> lines = Regex.Split(text, "\\r?\\n").ToList();
            for (int i = 0; i < lines.Count; i++)
            {
                string trimmed = lines[i].Trim();
                if (!trimmed.StartsWith("# BLI:", StringComparison.OrdinalIgnoreCase) && !trimmed.StartsWith("# BLI-NATIVE:", StringComparison.OrdinalIgnoreCase)) continue;
                lines.RemoveAt(i);
                if (i < lines.Count && !lines[i].Trim().StartsWith("#")) lines.RemoveAt(i);
                // Stepping back makes the loop examine the line that moved into position i, e.g. a
                // second marker directly after a removed one.
                i--;
            }
            return string.Join(newline, lines.ToArray()).TrimEnd('\r', '\n') + newline;
        }

        /// <summary>
        /// Inserts a marker line and one inst row just before the 'end' that closes the first
        /// 'inst' section, so repeated calls keep the rows in call order. Throws if the section or
        /// its 'end' is missing.
        /// </summary>
        private static string AppendNativePlacement(string text, BulkFloorRecord record, SourcePlacement placement, string nativeName, int index, int iplArea)
        {
            string newline = text.Contains("\r\n") ? "\r\n" : "\n";
            List<string> lines = Regex.Split(text, "\\r?\\n").ToList();
            int inst = lines.FindIndex(line => line.Trim().Equals("inst", StringComparison.OrdinalIgnoreCase));
            if (inst < 0) throw new InvalidDataException("SAMP.ipl has no inst section.");
            int end = -1;
            for (int i = inst + 1; i < lines.Count; i++)
                if (lines[i].Trim().Equals("end", StringComparison.OrdinalIgnoreCase)) { end = i; break; }
            if (end < 0) throw new InvalidDataException("SAMP.ipl inst section is not terminated.");
            double[] q = ImporterService.Quaternion(placement.RotX, placement.RotY, placement.RotZ);
            // Marker form '# BLI-NATIVE:int<interior>:<modelName>:<index>', which
            // RemoveBliPlacements later strips together with the row below it.
            string marker = "# BLI-NATIVE:int" + record.Interior.ToString(Inv) + ":" + record.ModelName + ":" + index.ToString(Inv);
            // Rotation is written as the four components returned by ImporterService.Quaternion
            // with six decimals, and the row ends with -1.
            string row = placement.ModelId.ToString(Inv) + ", " + nativeName + ", " + iplArea.ToString(Inv) + ", " + ImporterService.F(placement.X) + ", " + ImporterService.F(placement.Y) + ", " + ImporterService.F(placement.Z) + ", " + q[0].ToString("0.000000", Inv) + ", " + q[1].ToString("0.000000", Inv) + ", " + q[2].ToString("0.000000", Inv) + ", " + q[3].ToString("0.000000", Inv) + ", -1";
            lines.Insert(end, marker); lines.Insert(end + 1, row);
            // E.g. 'inst\r\nend\r\n' becomes 'inst\r\n<marker>\r\n<row>\r\nend\r\n'.
            return string.Join(newline, lines.ToArray()).TrimEnd('\r', '\n') + newline;
        }

        /// <summary>
        /// Maps a record to ImportSettings with its averaged centre as the position, zero rotation
        /// and AddStaticPlacement set.
        /// </summary>
        private static ImportSettings ToSettings(string gamePath, BulkFloorRecord record, double drawDistance)
        {
            return new ImportSettings
            {
                GamePath = gamePath,
                DffPath = record.DffPath,
                TxdPath = record.TxdPath,
                ColPath = record.ColPath,
                ModelName = record.ModelName,
                ModelId = record.ModelId,
                X = record.X,
                Y = record.Y,
                Z = record.Z,
                RotX = 0.0,
                RotY = 0.0,
                RotZ = 0.0,
                DrawDistance = drawDistance,
                Interior = record.Interior,
                AddStaticPlacement = true
            };
        }
    }
}
