/*
 * Validates the files for a custom object and then installs it into a game folder. Analyze checks
 * the game folder, the DFF, TXD and COL files, the model name, the ID and the draw distance, and
 * it also builds a CreateObject line. Install runs Analyze again and backs up every file it will
 * touch. It then upserts the DFF and TXD into custom.img, merges all collision models into one
 * external COL library, and rewrites the IDE file, plus SAMP.ipl when a placement is wanted. If
 * any step throws, each file is put back from the backup and the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BranoZa {
  internal static class ImporterService {
    /// <summary>
    /// Every COL model ends up in this one combined file, both the models taken from custom.img and
    /// the newly imported one.
    /// </summary>
    internal const string SharedCollisionFileName = "bl_floors.col";
    internal const string CollisionModFolderName = "GalvoRix Floors";
    internal const string CollisionLoaderFileName = "loader.txt";
    /// <summary>
    /// Written as the whole content of the loader file; its path points at the combined collision
    /// file under the modloader folder.
    /// </summary>
    internal const string CollisionLoadDirective = "COLFILE 0 modloader/GalvoRix Floors/bl_floors.col\r\n";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The same rule NormalizeName's output always meets: lowercase letters, digits and
    /// underscores, 1 to 20 characters.
    /// </summary>
    static readonly Regex SafeName = new Regex(@"^[a-z0-9_]{1,20}$", RegexOptions.Compiled);

    /// <summary>
    /// Treats a folder as the game root only if it holds gta_sa.exe and a SAMP subfolder.
    /// </summary>
    public static bool LooksLikeGameDirectory(string path) {
      return Directory.Exists(path) &&
             File.Exists(Path.Combine(path, "gta_sa.exe")) &&
             Directory.Exists(Path.Combine(path, "SAMP"));
    }

    /// <summary>
    /// Example: "My Chair (2)" is lowercased, loses the trailing " (2)", and each run of other
    /// characters becomes "_", giving "my_chair". Output longer than 20 characters is cut and its
    /// trailing underscores are trimmed. An empty result falls back to "custom_object".
    /// </summary>
    public static string NormalizeName(string value) {
      string clean = value.ToLowerInvariant();
      clean = Regex.Replace(clean, @"\s*\(\d+\)$", "");
      clean = Regex.Replace(clean, @"[^a-z0-9_]+", "_").Trim('_');
      if (clean.Length > 20) clean = clean.Substring(0, 20).TrimEnd('_');
      if (clean.Length == 0) clean = "custom_object";
      return clean;
    }

    /// <summary>
    /// Collects errors, warnings and details without throwing for bad input. The later checks sit
    /// behind IsValid, so the IDE conflict scan and the custom.img parse run only when the files
    /// and values they need have already passed.
    /// </summary>
    public static Analysis Analyze(ImportSettings s) {
      Analysis a = new Analysis();
      if (!LooksLikeGameDirectory(s.GamePath)) {
        a.Errors.Add("GTA folder must contain gta_sa.exe and a SAMP folder.");
      } else {
        string samp = Path.Combine(s.GamePath, "SAMP");
        if (!File.Exists(Path.Combine(samp, "custom.img"))) a.Errors.Add("SAMP\\custom.img is missing.");
        string ideName = GetDefinitionFileName(s.ModelId);
        if (ideName != null && !File.Exists(Path.Combine(samp, ideName))) a.Errors.Add("SAMP\\" + ideName + " is missing.");
        if (s.AddStaticPlacement && !File.Exists(Path.Combine(samp, "SAMP.ipl"))) a.Errors.Add("SAMP\\SAMP.ipl is missing.");
      }
      ValidateAsset(s.DffPath, ".dff", 0x10, "DFF", a);
      ValidateAsset(s.TxdPath, ".txd", 0x16, "TXD", a);
      ValidateCol(s.ColPath, a);
      if (!SafeName.IsMatch(s.ModelName ?? "")) {
        a.Errors.Add("Model name must be 1–20 lowercase letters, digits, or underscores.");
      }
      // Beyond the name, this null check also protects the Path.Combine in the conflict step,
      // which assumes the ID maps to a definition file.
      if (GetDefinitionFileName(s.ModelId) == null) {
        a.Errors.Add("Model ID must be in 11830–12799 (SAMP.ide), 15065–15499, or 15520–15999 (CUSTOM.ide).");
      }
      if (s.DrawDistance < 30 || s.DrawDistance > 1000) a.Errors.Add("Draw distance must be between 30 and 1000.");
      if (a.IsValid) {
        string idePath = Path.Combine(s.GamePath, "SAMP", GetDefinitionFileName(s.ModelId));
        string conflict = FindIdeConflict(idePath, s.ModelId, s.ModelName);
        if (conflict != null) a.Errors.Add(conflict);
      }
      if (a.IsValid) {
        try {
          ImgArchive img = ImgArchive.Read(Path.Combine(s.GamePath, "SAMP", "custom.img"));
          string[] names = new string[] { s.ModelName + ".dff", s.ModelName + ".txd", s.ModelName + ".col" };
          // Existing entries count only as warnings, because Install replaces them through Upsert.
          foreach (string n in names) if (img.Contains(n)) a.Warnings.Add(n + " already exists and will be replaced.");
          a.Details.Add("custom.img is a valid IMG v2 archive with " + img.Entries.Count.ToString(Inv) + " existing entry/entries.");
        } catch (Exception ex) { a.Errors.Add("custom.img cannot be safely edited: " + ex.Message); }
      }
      if (a.IsValid) {
        a.Details.Add("Model will use ID " + s.ModelId.ToString(Inv) + " in " + GetDefinitionFileName(s.ModelId) + ".");
        a.Details.Add("Assets will be stored as " + s.ModelName + ".dff/.txd; the COL is merged into modloader\\" + CollisionModFolderName + "\\" + SharedCollisionFileName + ".");
        // Filled in by ValidateCol; a different internal name is not an error, because
        // RepairColName overwrites it during Install.
        if (!string.Equals(a.ColInternalName, s.ModelName, StringComparison.OrdinalIgnoreCase))
          a.Warnings.Add("COL internal model name '" + a.ColInternalName + "' will be repaired to '" + s.ModelName + "'.");
        a.Details.Add(s.AddStaticPlacement ? "A GTA map placement will be written to SAMP.ipl." : "No IPL placement; create it from Pawn instead.");
      }
      // Built even when the analysis is invalid. Numbers use invariant culture with six decimals,
      // so 12.5 becomes "12.500000".
      a.PawnSnippet = "CreateObject(" + s.ModelId.ToString(Inv) + ", " + F(s.X) + ", " + F(s.Y) + ", " + F(s.Z) +
                      ", " + F(s.RotX) + ", " + F(s.RotY) + ", " + F(s.RotZ) + ", " + F(s.DrawDistance) + ");";
      return a;
    }

    /// <summary>
    /// Reads only the first 12 bytes. The first four, read as a little-endian uint, must equal
    /// expectedChunk. A file shorter than 12 bytes is reported through the catch as unreadable.
    /// </summary>
    static void ValidateAsset(string path, string extension, uint expectedChunk, string kind, Analysis a) {
      if (!File.Exists(path)) { a.Errors.Add(kind + " file does not exist."); return; }
      if (!string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase))
        a.Errors.Add(kind + " file must have the " + extension + " extension.");
      try {
        byte[] head = new byte[12];
        using (FileStream fs = File.OpenRead(path)) {
          if (fs.Read(head, 0, head.Length) != head.Length) throw new InvalidDataException("file is too short");
        }
        uint chunk = BitConverter.ToUInt32(head, 0);
        if (chunk != expectedChunk) {
          a.Errors.Add(kind + " does not have the expected RenderWare header.");
        } else {
          a.Details.Add(Path.GetFileName(path) + " passed basic " + kind + " validation (" +
                        new FileInfo(path).Length.ToString("N0", Inv) + " bytes).");
        }
      } catch (Exception ex) { a.Errors.Add(kind + " cannot be read: " + ex.Message); }
    }

    /// <summary>
    /// Requires at least 32 bytes and one of four signatures. The internal name is read from byte 8
    /// until a NUL byte or byte 30.
    /// </summary>
    static void ValidateCol(string path, Analysis a) {
      if (!File.Exists(path)) { a.Errors.Add("COL file does not exist."); return; }
      if (!string.Equals(Path.GetExtension(path), ".col", StringComparison.OrdinalIgnoreCase))
        a.Errors.Add("Collision file must have the .col extension.");
      try {
        byte[] b = File.ReadAllBytes(path);
        if (b.Length < 32) { a.Errors.Add("COL file is too short."); return; }
        string sig = Encoding.ASCII.GetString(b, 0, 4);
        if (sig != "COLL" && sig != "COL2" && sig != "COL3" && sig != "COL4") { a.Errors.Add("Unknown COL header " + sig + "."); return; }
        int end = 8;
        while (end < 30 && b[end] != 0) end++;
        a.ColInternalName = Encoding.ASCII.GetString(b, 8, end - 8);
        a.Details.Add(Path.GetFileName(path) + " is " + sig + " collision for '" + a.ColInternalName + "'.");
      } catch (Exception ex) { a.Errors.Add("COL cannot be read: " + ex.Message); }
    }

    /// <summary>
    /// Comment text after '#' or ';' is dropped, and only lines with at least three comma fields
    /// and a numeric first field count. A line with the same ID and same name is not a conflict, so
    /// the same model can be imported again. Example: an existing "12000, chair, ..." blocks ID
    /// 12000 for "table", and it also blocks "chair" under ID 12001.
    /// </summary>
    internal static string FindIdeConflict(string path, int id, string model) {
      foreach (string raw in File.ReadAllLines(path)) {
        string line = raw.Split('#')[0].Split(';')[0].Trim();
        if (line.Length == 0) continue;
        string[] p = line.Split(',');
        int curId;
        if (p.Length < 3 || !int.TryParse(p[0].Trim(), out curId)) continue;
        string curModel = p[1].Trim();
        if (curId == id && !string.Equals(curModel, model, StringComparison.OrdinalIgnoreCase))
          return "Model ID " + id.ToString(Inv) + " is already assigned to '" + curModel + "' in " + Path.GetFileName(path) + ".";
        if (string.Equals(curModel, model, StringComparison.OrdinalIgnoreCase) && curId != id)
          return "Model name '" + model + "' is already assigned to ID " + curId.ToString(Inv) + " in " + Path.GetFileName(path) + ".";
      }
      return null;
    }

    /// <summary>
    /// Returns the backup folder path. Its name comes from a timestamp with milliseconds, so each
    /// run gets its own folder.
    /// </summary>
    public static string Install(ImportSettings s) {
      Analysis a = Analyze(s);
      if (!a.IsValid) throw new InvalidOperationException(string.Join(" ", a.Errors.ToArray()));
      string samp = Path.Combine(s.GamePath, "SAMP");
      string imgPath = Path.Combine(samp, "custom.img");
      string idePath = Path.Combine(samp, GetDefinitionFileName(s.ModelId));
      string iplPath = Path.Combine(samp, "SAMP.ipl");
      string externalColPath = GetExternalCollisionPath(s.GamePath);
      string externalLoaderPath = GetExternalCollisionLoaderPath(s.GamePath);
      // Recorded before anything is written, so the rollback knows whether to restore the
      // modloader files or delete them.
      bool hadExternalCol = File.Exists(externalColPath);
      bool hadExternalLoader = File.Exists(externalLoaderPath);
      string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", Inv);
      string backup = Path.Combine(samp, "BranoZa Backups", stamp);
      Directory.CreateDirectory(backup);
      File.Copy(imgPath, Path.Combine(backup, "custom.img"), true);
      File.Copy(idePath, Path.Combine(backup, GetDefinitionFileName(s.ModelId)), true);
      if (s.AddStaticPlacement) File.Copy(iplPath, Path.Combine(backup, "SAMP.ipl"), true);
      // An ".absent" marker file records that the file did not exist before the import.
      if (hadExternalCol) File.Copy(externalColPath, Path.Combine(backup, "modloader-bl_floors.col"), true);
      else File.WriteAllText(Path.Combine(backup, "modloader-bl_floors.absent"), string.Empty);
      if (hadExternalLoader) File.Copy(externalLoaderPath, Path.Combine(backup, "modloader-loader.txt"), true);
      else File.WriteAllText(Path.Combine(backup, "modloader-loader.absent"), string.Empty);

      // Everything up to WriteAtomic is done in memory. The img is written first, then the
      // external collision files, the IDE and the IPL; any failure in between triggers the full
      // restore below.
      try {
        ImgArchive img = ImgArchive.Read(imgPath);
        img.Upsert(s.ModelName + ".dff", File.ReadAllBytes(s.DffPath));
        img.Upsert(s.ModelName + ".txd", File.ReadAllBytes(s.TxdPath));
        byte[] col = RepairColName(File.ReadAllBytes(s.ColPath), s.ModelName);
        // This also strips all .col entries out of the in-memory archive, so custom.img is saved
        // without collision entries.
        byte[] collisionLibrary = BuildExternalCollisionLibrary(img, externalColPath, new[] { col });
        img.WriteAtomic(imgPath);
        WriteExternalCollisionFiles(s.GamePath, collisionLibrary);
        WriteAtomic(idePath, UpdateIde(File.ReadAllText(idePath), s));
        if (s.AddStaticPlacement) WriteAtomic(iplPath, UpdateIpl(File.ReadAllText(iplPath), s));
        File.WriteAllText(Path.Combine(backup, "RESTORE.txt"),
          "To undo this import, close GTA, restore the backed-up SAMP files, and restore or remove the files under modloader\\" + CollisionModFolderName + " as indicated by this backup.\r\n",
          Encoding.UTF8);
        return backup;
      } catch {
        // Each TryRestore or TryDelete swallows its own errors, so every file gets a restore
        // attempt before the original exception is rethrown.
        TryRestore(Path.Combine(backup, "custom.img"), imgPath);
        TryRestore(Path.Combine(backup, GetDefinitionFileName(s.ModelId)), idePath);
        if (s.AddStaticPlacement) TryRestore(Path.Combine(backup, "SAMP.ipl"), iplPath);
        if (hadExternalCol) TryRestore(Path.Combine(backup, "modloader-bl_floors.col"), externalColPath);
        else TryDelete(externalColPath);
        if (hadExternalLoader) TryRestore(Path.Combine(backup, "modloader-loader.txt"), externalLoaderPath);
        else TryDelete(externalLoaderPath);
        throw;
      }
    }

    /// <summary>
    /// Example: 12000 gives SAMP.ide, 15100 gives CUSTOM.ide, and 15510 falls in the gap between
    /// the ranges and gives null.
    /// </summary>
    internal static string GetDefinitionFileName(int modelId) {
      if (modelId >= 11830 && modelId <= 12799) return "SAMP.ide";
      if ((modelId >= 15065 && modelId <= 15499) || (modelId >= 15520 && modelId <= 15999)) return "CUSTOM.ide";
      return null;
    }
    /// <summary>
    /// Changes the given array in place and returns it. Bytes 8 to 29 are zeroed and the ASCII name
    /// is copied to byte 8, so a 5-letter name leaves NUL padding after it.
    /// </summary>
    internal static byte[] RepairColName(byte[] bytes, string model) {
      byte[] name = Encoding.ASCII.GetBytes(model);
      if (bytes.Length < 30 || name.Length > 21) throw new InvalidDataException("COL/model name is invalid.");
      for (int i = 8; i < 30; i++) bytes[i] = 0;
      Buffer.BlockCopy(name, 0, bytes, 8, name.Length);
      return bytes;
    }

    internal static string GetExternalCollisionPath(string gamePath) {
      return Path.Combine(gamePath, "modloader", CollisionModFolderName, SharedCollisionFileName);
    }

    internal static string GetExternalCollisionLoaderPath(string gamePath) {
      return Path.Combine(gamePath, "modloader", CollisionModFolderName, CollisionLoaderFileName);
    }

    /// <summary>
    /// Merge order is the existing .col entries in the archive, then the existing external file,
    /// then newModels. Because duplicate names are replaced, a newly imported model wins over an
    /// older one with the same name.
    /// </summary>
    internal static byte[] BuildExternalCollisionLibrary(ImgArchive archive, string existingExternalPath, IEnumerable<byte[]> newModels) {
      List<byte[]> libraries = new List<byte[]>();
      if (File.Exists(existingExternalPath)) libraries.Add(File.ReadAllBytes(existingExternalPath));
      libraries.AddRange(newModels);
      UpsertSharedCollisionLibrary(archive, libraries);
      // UpsertSharedCollisionLibrary has just added this entry, so First finds it.
      byte[] shared = archive.Entries.First(e => e.Name.Equals(SharedCollisionFileName, StringComparison.OrdinalIgnoreCase)).Data;
      archive.Entries.RemoveAll(e => string.Equals(Path.GetExtension(e.Name), ".col", StringComparison.OrdinalIgnoreCase));
      return shared;
    }

    internal static void WriteExternalCollisionFiles(string gamePath, byte[] collisionLibrary) {
      string collisionPath = GetExternalCollisionPath(gamePath);
      string loaderPath = GetExternalCollisionLoaderPath(gamePath);
      Directory.CreateDirectory(Path.GetDirectoryName(collisionPath));
      WriteAtomicBytes(collisionPath, collisionLibrary);
      WriteAtomic(loaderPath, CollisionLoadDirective);
    }

    /// <summary>
    /// Throws when no model is found at all. Otherwise the archive is left with exactly one .col
    /// entry, which holds every model laid end to end.
    /// </summary>
    internal static void UpsertSharedCollisionLibrary(ImgArchive archive, IEnumerable<byte[]> newModels) {
      List<string> names = new List<string>();
      List<byte[]> models = new List<byte[]>();
      foreach (ImgEntry entry in archive.Entries.Where(e => string.Equals(Path.GetExtension(e.Name), ".col", StringComparison.OrdinalIgnoreCase))) {
        foreach (byte[] model in SplitCollisionLibrary(entry.Data, entry.Name)) PutCollisionModel(names, models, model);
      }
      foreach (byte[] data in newModels) {
        foreach (byte[] model in SplitCollisionLibrary(data, "imported COL")) PutCollisionModel(names, models, model);
      }
      if (models.Count == 0) throw new InvalidDataException("No collision models were available to install.");
      archive.Entries.RemoveAll(e => string.Equals(Path.GetExtension(e.Name), ".col", StringComparison.OrdinalIgnoreCase));
      using (MemoryStream stream = new MemoryStream()) {
        foreach (byte[] model in models) stream.Write(model, 0, model.Length);
        archive.Upsert(SharedCollisionFileName, stream.ToArray());
      }
    }

    /// <summary>
    /// Each model starts with a 4-byte signature and a uint size that does not count those 8 header
    /// bytes. Example: a declared size of 120 gives a 128-byte model, and the next model starts 128
    /// bytes later.
    /// </summary>
    internal static List<byte[]> SplitCollisionLibrary(byte[] data, string sourceName) {
      List<byte[]> models = new List<byte[]>();
      int offset = 0;
      while (offset + 8 <= data.Length) {
        bool padding = true;
        // A tail that is all zeros is treated as padding and ends the split instead of being read
        // as a bad header.
        for (int i = offset; i < data.Length; i++) if (data[i] != 0) { padding = false; break; }
        if (padding) break;

        string signature = Encoding.ASCII.GetString(data, offset, 4);
        if (signature != "COLL" && signature != "COL2" && signature != "COL3" && signature != "COL4")
          throw new InvalidDataException(sourceName + " contains invalid collision data at byte " + offset.ToString(Inv) + ".");
        uint declaredSize = BitConverter.ToUInt32(data, offset + 4);
        long size = declaredSize + 8L;
        // The 32-byte minimum also ensures ReadCollisionModelName can read its full name window.
        if (size < 32 || offset + size > data.Length || size > int.MaxValue)
          throw new InvalidDataException(sourceName + " has an invalid collision-model size.");
        byte[] model = new byte[(int)size];
        Buffer.BlockCopy(data, offset, model, 0, model.Length);
        string name = ReadCollisionModelName(model);
        if (name.Length == 0) throw new InvalidDataException(sourceName + " contains a collision model without a name.");
        models.Add(model);
        offset += model.Length;
      }
      if (models.Count == 0) throw new InvalidDataException(sourceName + " contains no readable collision models.");
      return models;
    }

    internal static string ReadCollisionModelName(byte[] model) {
      // The name is read from offset 8 for at most 22 bytes, stopping at the first NUL. Input that
      // is null or shorter than 32 bytes gives an empty string.
      if (model == null || model.Length < 32) return string.Empty;
      int end = 0;
      while (end < 22 && model[8 + end] != 0) end++;
      return Encoding.ASCII.GetString(model, 8, end);
    }

    /// <summary>
    /// Names match case-insensitively. A duplicate replaces the earlier model in its original
    /// position, so the order stays stable.
    /// </summary>
    static void PutCollisionModel(List<string> names, List<byte[]> models, byte[] model) {
      string name = ReadCollisionModelName(model);
      int existing = names.FindIndex(item => item.Equals(name, StringComparison.OrdinalIgnoreCase));
      if (existing >= 0) { models[existing] = model; return; }
      names.Add(name); models.Add(model);
    }

    /// <summary>
    /// Keeps the file's own line ending. The new line repeats the model name as the texture name
    /// and formats the draw distance with one decimal, for example "12000, chair, chair, 300.0, 0".
    /// </summary>
    internal static string UpdateIde(string text, ImportSettings s) {
      string nl = text.Contains("\r\n") ? "\r\n" : "\n";
      List<string> lines = Regex.Split(text, "\r?\n").ToList();
      string newLine = s.ModelId.ToString(Inv) + ", " + s.ModelName + ", " + s.ModelName + ", " +
                       s.DrawDistance.ToString("0.0", Inv) + ", 0";
      int objs = -1, end = -1;
      for (int i = 0; i < lines.Count; i++) {
        if (objs < 0 && lines[i].Trim().Equals("objs", StringComparison.OrdinalIgnoreCase)) objs = i;
        else if (objs >= 0 && lines[i].Trim().Equals("end", StringComparison.OrdinalIgnoreCase)) { end = i; break; }
      }
      // When no objs...end block exists, a new block is appended. An empty file splits into one
      // empty line, which is cleared so the output does not start with a blank line.
      if (objs < 0 || end < 0) {
        if (lines.Count == 1 && lines[0].Length == 0) lines.Clear();
        lines.Add("# Generated by GalvoRix Object Importer");
        lines.Add("objs");
        lines.Add(newLine);
        lines.Add("end");
      } else {
        bool found = false;
        for (int i = objs + 1; i < end; i++) {
          string[] p = lines[i].Split(',');
          int id;
          // Replaces the first line in the block that matches either the ID or the name; otherwise
          // the line is inserted just before "end".
          if (p.Length >= 2 && int.TryParse(p[0].Trim(), out id) && (id == s.ModelId || p[1].Trim().Equals(s.ModelName, StringComparison.OrdinalIgnoreCase))) {
            lines[i] = newLine; found = true; break;
          }
        }
        if (!found) lines.Insert(end, newLine);
      }
      // Trailing line breaks are trimmed and exactly one line ending is added back.
      return string.Join(nl, lines.ToArray()).TrimEnd('\r', '\n') + nl;
    }

    /// <summary>
    /// Removes every line inside any objs block whose second field matches the name. The i-- step
    /// rechecks the line that moves into the removed slot.
    /// </summary>
    internal static string RemoveIdeModel(string text, string modelName) {
      if (string.IsNullOrWhiteSpace(text)) return text;
      string nl = text.Contains("\r\n") ? "\r\n" : "\n";
      List<string> lines = Regex.Split(text, "\r?\n").ToList();
      bool inObjs = false;
      for (int i = 0; i < lines.Count; i++) {
        string trim = lines[i].Trim();
        if (trim.Equals("objs", StringComparison.OrdinalIgnoreCase)) { inObjs = true; continue; }
        if (inObjs && trim.Equals("end", StringComparison.OrdinalIgnoreCase)) { inObjs = false; continue; }
        if (!inObjs || trim.StartsWith("#")) continue;
        string[] p = lines[i].Split(',');
        if (p.Length >= 2 && p[1].Trim().Equals(modelName, StringComparison.OrdinalIgnoreCase)) { lines.RemoveAt(i); i--; }
      }
      return string.Join(nl, lines.ToArray()).TrimEnd('\r', '\n') + nl;
    }

    /// <summary>
    /// The placement is stored as a "# BLI:name:id" marker line followed by the data line. A marker
    /// for the same name with any ID is reused, and the line right after it is overwritten.
    /// </summary>
    internal static string UpdateIpl(string text, ImportSettings s) {
      string nl = text.Contains("\r\n") ? "\r\n" : "\n";
      List<string> lines = Regex.Split(text, "\r?\n").ToList();
      string marker = "# BLI:" + s.ModelName + ":" + s.ModelId.ToString(Inv);
      double[] q = Quaternion(s.RotX, s.RotY, s.RotZ);
      string body = s.ModelId.ToString(Inv) + ", " + s.ModelName + ", " + s.Interior.ToString(Inv) + ", " +
                    F(s.X) + ", " + F(s.Y) + ", " + F(s.Z) + ", " + q[0].ToString("0.000000", Inv) + ", " +
                    q[1].ToString("0.000000", Inv) + ", " + q[2].ToString("0.000000", Inv) + ", " + q[3].ToString("0.000000", Inv) + ", -1";
      string markerPrefix = "# BLI:" + s.ModelName + ":";
      int markerIndex = lines.FindIndex(line => line.Trim().StartsWith(markerPrefix, StringComparison.OrdinalIgnoreCase));
      if (markerIndex >= 0) {
        lines[markerIndex] = marker;
        if (markerIndex + 1 < lines.Count) lines[markerIndex + 1] = body;
        else lines.Add(body);
      } else {
        int inst = lines.FindIndex(line => line.Trim().Equals("inst", StringComparison.OrdinalIgnoreCase));
        // Without an existing marker, both lines go just before the first "end" that follows the
        // "inst" line.
        if (inst < 0) throw new InvalidDataException("SAMP.ipl has no inst section.");
        int end = -1;
        for (int i = inst + 1; i < lines.Count; i++)
          if (lines[i].Trim().Equals("end", StringComparison.OrdinalIgnoreCase)) { end = i; break; }
        if (end < 0) throw new InvalidDataException("SAMP.ipl inst section is not terminated.");
        lines.Insert(end, marker);
        lines.Insert(end + 1, body);
      }
      return string.Join(nl, lines.ToArray()).TrimEnd('\r', '\n') + nl;
    }
    /// <summary>
    /// Dividing by 360 instead of 180 gives half angles in radians. The result is ordered x, y, z,
    /// w. Example: RotZ 90 gives {0, 0, 0.707107, 0.707107}.
    /// </summary>
    internal static double[] Quaternion(double degX, double degY, double degZ) {
      double rx = degX * Math.PI / 360.0, ry = degY * Math.PI / 360.0, rz = degZ * Math.PI / 360.0;
      double cx = Math.Cos(rx), sx = Math.Sin(rx), cy = Math.Cos(ry), sy = Math.Sin(ry), cz = Math.Cos(rz), sz = Math.Sin(rz);
      return new double[] { sx * cy * cz - cx * sy * sz, cx * sy * cz + sx * cy * sz, cx * cy * sz - sx * sy * cz, cx * cy * cz + sx * sy * sz };
    }
    internal static string F(double value) { return value.ToString("0.000000", Inv); }
    /// <summary>
    /// Writes UTF-8 without a BOM to a ".bli.tmp" sibling file. That file then replaces the target,
    /// or is moved into place when the target does not exist yet.
    /// </summary>
    internal static void WriteAtomic(string path, string text) {
      string tmp = path + ".bli.tmp";
      File.WriteAllText(tmp, text, new UTF8Encoding(false));
      if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }

    internal static void WriteAtomicBytes(string path, byte[] data) {
      string tmp = path + ".bli.tmp";
      File.WriteAllBytes(tmp, data);
      if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }
    /// <summary>
    /// Errors are ignored, so one failed restore does not stop the rest of the rollback.
    /// </summary>
    internal static void TryRestore(string source, string target) { try { if (File.Exists(source)) File.Copy(source, target, true); } catch { } }
    internal static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
  }
}
