/*
 * Writes and reads adventure packages, which are zip archives holding a meta.json header, the
 * adventure as JSON in adventure.gna, an optional script library under library/, and media under
 * audio/ or image/. Saving builds the whole archive in a .tmp file beside the target and swaps it
 * in only after the zip is closed, deleting the temp file on failure. Loading checks the format
 * version, deserialises and validates the adventure, extracts media into a folder, and runs
 * AdventureMigrations. It then parses the library, gathering problems as LibraryDiagnostics in the
 * returned PackageLoadResult. Both directions share one JsonOptions, so property names and enum
 * text round-trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using FenteZo.Core.Models;
using FenteZo.Core.Scripting;

namespace FenteZo.Core.Services
{
    public class AdventurePackageService
    {
        private const string AdventureEntryName = "adventure.gna";
        private const string MetaEntryName = "meta.json";
        private const string AudioFolder = "audio/";
        private const string ImageFolder = "image/";
        private const string LibraryFolder = "library/";
        /// <summary>
        /// This is the highest meta.json FormatVersion this code reads; LoadPackageAsync rejects
        /// packages that carry a larger one.
        /// </summary>
        private const int FormatVersion = 1;

        /// <summary>
        /// Property names are kept as declared because no naming policy is set. Nulls are left out
        /// on write, and enums are stored as their names rather than numbers.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = null,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// mediaSourceFolder and libraryText are optional. Without them the package holds no media
        /// or library files, though adventure.gna still names them.
        /// </summary>
        public async Task SavePackageAsync(Adventure adventure, string packagePath, string mediaSourceFolder = null, string libraryText = null)
        {
            // Creates the target's folder first, so the temp file beside it can be opened.
            EnsureDirectory(packagePath);

            // Writing to a sibling .tmp keeps any existing package intact until the new archive is
            // complete.
            string tempPath = packagePath + ".tmp";
            try
            {
                using (ZipArchive zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
                {
                    PackageMeta meta = new PackageMeta
                    {
                        FormatVersion = FormatVersion,
                        AdventureName = adventure.AdventureName,
                        Author = adventure.Author,
                        PackageDate = DateTime.UtcNow,
                        CoverImage = string.IsNullOrEmpty(adventure.FrontScreenImage) ? null : adventure.FrontScreenImage,
                        EngineLevel = EngineInfo.Level,
                        MinEngineLevel = adventure.MinEngineLevel
                    };
                    // meta.json carries the format and engine levels that LoadPackageAsync checks
                    // before it reads adventure.gna.
                    await WriteJsonEntry(zip, MetaEntryName, meta);

                    await WriteJsonEntry(zip, AdventureEntryName, adventure);

                    // Only the file-name part of ScriptLibrary is used, so "libs/core.gnl" is
                    // stored as "library/core.gnl". A library is written only when both a name and
                    // its text are given.
                    string libraryFileName = Path.GetFileName(adventure.ScriptLibrary ?? string.Empty);
                    if (!string.IsNullOrEmpty(libraryFileName) && libraryText != null)
                    {
                        ZipArchiveEntry libEntry = zip.CreateEntry(LibraryFolder + libraryFileName, CompressionLevel.Optimal);
                        // The library text is written as UTF-8 without a byte-order mark.
                        using (StreamWriter libStream = new StreamWriter(libEntry.Open(), new UTF8Encoding(false)))
                        {
                            await libStream.WriteAsync(libraryText);
                        }
                    }

                    if (!string.IsNullOrEmpty(mediaSourceFolder) && Directory.Exists(mediaSourceFolder))
                    {
                        foreach (MediaFile media in adventure.MediaFiles)
                        {
                            string filePath = Path.Combine(mediaSourceFolder, media.FileName);
                            if (!File.Exists(filePath))
                            {
                                // A missing media file is reported and skipped rather than failing
                                // the save.
                                Console.WriteLine($"Warning: Media file not found: {filePath}");
                                continue;
                            }

                            // Sound goes to audio/ and every other MediaType goes to image/. Media
                            // files are stored uncompressed.
                            string subFolder = media.MediaType == MediaType.Sound ? AudioFolder : ImageFolder;
                            zip.CreateEntryFromFile(filePath, subFolder + media.FileName, CompressionLevel.NoCompression);
                        }
                    }
                }

                // The zip has been disposed by this point, so the temp file is complete. The old
                // package is deleted first because File.Move without overwrite fails on an
                // existing target.
                if (File.Exists(packagePath))
                {
                    File.Delete(packagePath);
                }
                File.Move(tempPath, packagePath);
            }
            catch
            {
                // Any failure, including one during the swap, removes the partial temp file and
                // rethrows the original exception.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
                throw;
            }
        }

        public async Task<PackageLoadResult> LoadPackageAsync(string packagePath, string mediaExtractionFolder = null)
        {
            if (!File.Exists(packagePath))
            {
                throw new FileNotFoundException("Package not found: " + packagePath);
            }

            // With no mediaExtractionFolder, media go to the per-user cache folder named after the
            // package.
            string mediaFolder = mediaExtractionFolder ?? GetMediaCacheFolder(packagePath);
            Directory.CreateDirectory(mediaFolder);

            Adventure adventure = null;
            string libraryText = null;
            List<LibraryDiagnostic> libraryDiagnostics = new List<LibraryDiagnostic>();
            using (ZipArchive zip = ZipFile.OpenRead(packagePath))
            {
                ZipArchiveEntry metaEntry = zip.GetEntry(MetaEntryName);
                if (metaEntry != null)
                {
                    using MemoryStream ms = new MemoryStream();
                    await metaEntry.Open().CopyToAsync(ms);
                    PackageMeta meta = JsonSerializer.Deserialize<PackageMeta>(ms.ToArray(), JsonOptions);
                    // A missing meta.json, or one that deserialises to null, is accepted. Only a
                    // FormatVersion above this code's aborts the load, for example 2 against 1.
                    if (meta?.FormatVersion > FormatVersion)
                    {
                        throw new InvalidDataException($"Package format version {meta.FormatVersion} is newer than " +
                            $"this version of FenteZo supports ({FormatVersion}).");
                    }
                }

                // adventure.gna is required; its absence, or JSON that deserialises to null,
                // throws InvalidDataException.
                ZipArchiveEntry adventureEntry = zip.GetEntry(AdventureEntryName)
                    ?? throw new InvalidDataException("Package does not contain adventure.gna");

                using MemoryStream advMs = new MemoryStream();
                await adventureEntry.Open().CopyToAsync(advMs);
                adventure = JsonSerializer.Deserialize<Adventure>(advMs.ToArray(), JsonOptions)
                    ?? throw new InvalidDataException("Failed to deserialise adventure.gna");

                // The library text is read while the archive is still open, but parsing waits
                // until after validation and migrations.
                libraryText = ReadLibraryText(zip, adventure.ScriptLibrary, libraryDiagnostics);

                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Only entries under audio/ or image/ (in any case) count as media; the JSON
                    // and library entries are skipped here.
                    if (!entry.FullName.StartsWith(AudioFolder, StringComparison.OrdinalIgnoreCase) &&
                        !entry.FullName.StartsWith(ImageFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Folder entries have an empty Name and are skipped.
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    // Only the entry's file name is used, so audio/ and image/ land together in
                    // one folder. A name that resolves outside that folder is skipped.
                    string destPath = ResolveSafeExtractionPath(mediaFolder, entry.Name);
                    if (destPath == null) continue;

                    ExtractMediaEntry(entry, destPath);
                }
            }

            // Validation sees the adventure as deserialised, before migrations change it.
            ValidateAdventure(adventure);
            AdventureMigrations.ApplyAll(adventure);

            ScriptLibrary library = null;
            if (libraryText != null)
            {
                // TryLoad's own diagnostics are appended after any that ReadLibraryText added.
                library = ScriptLibraryService.TryLoad(libraryText, adventure.ScriptLibrary, out List<LibraryDiagnostic> diags);
                libraryDiagnostics.AddRange(diags);
                // Error-severity diagnostics are also printed to the console; warnings only reach
                // the result.
                foreach (LibraryDiagnostic diag in libraryDiagnostics.Where(d => d.Severity == LibraryDiagnosticSeverity.Error))
                {
                    Console.WriteLine($"Warning: script library '{adventure.ScriptLibrary}' ignored — {diag}");
                }
            }
            else if (!string.IsNullOrEmpty(adventure.ScriptLibrary) && libraryDiagnostics.Count == 0)
            {
                // A named-but-absent library is reported only when ReadLibraryText added nothing,
                // so an over-size library is not reported a second time.
                libraryDiagnostics.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, 0,
                    "Package names script library '" + adventure.ScriptLibrary + "' but does not contain it; using the engine default."));
            }

            return new PackageLoadResult
            {
                Adventure = adventure,
                MediaFolder = mediaFolder,
                Library = library,
                LibraryText = libraryText,
                LibraryDiagnostics = libraryDiagnostics
            };
        }

        /// <summary>
        /// Returns null when no library is named or the archive has no .gnl entry under library/.
        /// </summary>
        private static string ReadLibraryText(ZipArchive zip, string named, List<LibraryDiagnostic> diagnostics)
        {
            if (string.IsNullOrEmpty(named))
            {
                return null;
            }

            List<ZipArchiveEntry> candidates = zip.Entries.Where(e => e.FullName.StartsWith(LibraryFolder, StringComparison.OrdinalIgnoreCase)
                && e.Name.EndsWith(".gnl", StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count == 0)
            {
                return null;
            }

            // An exact case-insensitive name match is preferred; otherwise the first .gnl entry is
            // used. For example, a name of core.gnl with only library/extra.gnl present loads
            // extra.gnl.
            ZipArchiveEntry entry = candidates.FirstOrDefault(e => e.Name.Equals(named ?? string.Empty, StringComparison.OrdinalIgnoreCase)) ?? candidates[0];
            // 262144 bytes is 256 KB. A larger uncompressed entry adds an error diagnostic and
            // returns null without being read.
            if (entry.Length > 262144L)
            {
                diagnostics.Add(new LibraryDiagnostic(LibraryDiagnosticSeverity.Error, 0, $"Script library '{entry.Name}' is larger than {256} KB."));
                return null;
            }

            using StreamReader reader = new StreamReader(entry.Open(), Encoding.UTF8);
            return reader.ReadToEnd();
        }

        public static int CountLibraryFiles(string packagePath)
        {
            using ZipArchive zip = ZipFile.OpenRead(packagePath);
            // Uses the same library/ and .gnl filter as ReadLibraryText.
            return zip.Entries.Count(e => e.FullName.StartsWith(LibraryFolder, StringComparison.OrdinalIgnoreCase) && e.Name.EndsWith(".gnl", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs the same media extraction as LoadPackageAsync, but always into the cache folder and
        /// without reading the adventure. The work itself runs synchronously.
        /// </summary>
        public async Task<string> ExtractMediaAsync(string packagePath)
        {
            string mediaFolder = GetMediaCacheFolder(packagePath);
            Directory.CreateDirectory(mediaFolder);

            using (ZipArchive zip = ZipFile.OpenRead(packagePath))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (!entry.FullName.StartsWith(AudioFolder, StringComparison.OrdinalIgnoreCase) &&
                        !entry.FullName.StartsWith(ImageFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    string destPath = ResolveSafeExtractionPath(mediaFolder, entry.Name);
                    if (destPath == null) continue;

                    ExtractMediaEntry(entry, destPath);
                }
            }

            return await Task.FromResult(mediaFolder);
        }

        /// <summary>
        /// Extracts one media entry to <paramref name="destPath"/>: extract to a unique
        /// temp file then move it into place. Entries that already match by size &amp;
        /// last-write time are skipped altogether.
        /// </summary>
        private static void ExtractMediaEntry(ZipArchiveEntry entry, string destPath)
        {
            if (IsUpToDate(entry, destPath))
            {
                return;
            }

            // A GUID suffix gives each extraction its own temp name, so two extractions of the
            // same entry do not write to one file.
            string tmpPath = destPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                entry.ExtractToFile(tmpPath, true);
                try
                {
                    // The overwrite flag lets a newer extraction replace an outdated file at
                    // destPath.
                    File.Move(tmpPath, destPath, true);
                }
                catch (Exception moveEx) when (moveEx is IOException || moveEx is UnauthorizedAccessException)
                {
                    // Destination busy or already written by someone else — accept it as long as the files match.
                    if (!IsUpToDate(entry, destPath))
                    {
                        throw;
                    }
                }
            }
            finally
            {
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { /* best-effort */ }
            }
        }

        /// <summary>Whether <paramref name="destPath"/> already matches the entry's size &amp; last-write time.</summary>
        private static bool IsUpToDate(ZipArchiveEntry entry, string destPath)
        {
            try
            {
                FileInfo info = new FileInfo(destPath);
                // A match needs equal length and exactly equal UTC last-write time. ExtractToFile
                // stamps the file with the entry's time, and that is what lets a later check
                // match.
                return info.Exists
                    && info.Length == entry.Length
                    && info.LastWriteTimeUtc == entry.LastWriteTime.UtcDateTime;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gives a folder beside the package named after it; for example, /games/quest.zip gives
        /// /games/quest_media.
        /// </summary>
        public static string GetMediaFolderForPackage(string packagePath)
        {
            string directory = Path.GetDirectoryName(packagePath) ?? string.Empty;
            string packageName = Path.GetFileNameWithoutExtension(packagePath);
            return Path.Combine(directory, packageName + "_media");
        }

        /// <summary>
        /// Gives LocalApplicationData/FenteZo/MediaCache/&lt;name&gt;, keyed only by the package's
        /// file name without its extension.
        /// </summary>
        public static string GetMediaCacheFolder(string packagePath)
        {
            string packageName = Path.GetFileNameWithoutExtension(packagePath);
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FenteZo", "MediaCache", packageName);
        }

        private static async Task WriteJsonEntry<T>(ZipArchive zip, string entryName, T obj)
        {
            // JSON entries are stored uncompressed, like media.
            ZipArchiveEntry entry = zip.CreateEntry(entryName, CompressionLevel.NoCompression);
            using Stream stream = entry.Open();
            await JsonSerializer.SerializeAsync(stream, obj, JsonOptions);
        }

        private static string ResolveSafeExtractionPath(string destFolder, string entryName)
        {
            // The entry is resolved to an absolute path, which must start with the base folder
            // plus a trailing separator. A name of ".." resolves to the parent and is rejected,
            // and the added separator keeps /cache/q2 from passing as inside /cache/q.
            string fullDest = Path.GetFullPath(Path.Combine(destFolder, entryName));
            string baseFolder = Path.GetFullPath(destFolder);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }

            if (!fullDest.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return fullDest;
        }

        private static void EnsureDirectory(string filePath)
        {
            string dir = Path.GetDirectoryName(filePath);
            // A bare file name has no folder part, so nothing is created.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        private static void ValidateAdventure(Adventure adventure)
        {
            if (string.IsNullOrWhiteSpace(adventure.AdventureName))
            {
                throw new InvalidDataException("Adventure has no name.");
            }

            // The start location must exist; otherwise the adventure cannot begin and loading
            // throws.
            Location start = adventure.GetLocation(adventure.StartLocationId);
            if (start == null)
            {
                throw new InvalidDataException($"StartLocationId {adventure.StartLocationId} not found.");
            }
        }
    }

    public class PackageLoadResult
    {
        public Adventure Adventure { get; set; }

        public string MediaFolder { get; set; } = string.Empty;

        public ScriptLibrary Library { get; set; }

        public string LibraryText { get; set; }

        public List<LibraryDiagnostic> LibraryDiagnostics { get; set; } = new List<LibraryDiagnostic>();

        /// <summary>
        /// Computed on each read from the adventure's MinEngineLevel against EngineInfo.Level, and
        /// never stored.
        /// </summary>
        public CompatibilityResult Compatibility => CompatibilityResult.For(Adventure);
    }

    public class PackageMeta
    {
        public int FormatVersion { get; set; } = 1;
        public string AdventureName { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public DateTime PackageDate { get; set; }
        public string CoverImage { get; set; }
        public int EngineLevel { get; set; }
        public int MinEngineLevel { get; set; }
    }
}
