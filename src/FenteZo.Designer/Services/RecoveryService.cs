using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FenteZo.Core.Models;
using FenteZo.Core.Services;
using FenteZo.Core.Services.Diagnostics;

namespace FenteZo.Designer.Services
{
    /// <summary>
    /// Crash recovery: one snapshot per adventure under
    /// AppData\Roaming\FenteZo\Recovery\{id}\ holding a plain <c>.gna</c>
    /// and its <c>recovery.json</c> info.
    /// </summary>
    public class RecoveryService
    {
        private const string AdventureFile = "adventure.gna";
        private const string InfoFile = "recovery.json";

        private readonly JsonService _json = new();

        private static string RootFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenteZo", "Recovery");

        /// <summary>Recovery-folder name for an adventure: a hash of its file path, or a random id while unsaved.</summary>
        public static string NewId(string? path)
        {
            // Each call for an unsaved adventure yields a new id, so the caller has to keep the
            // one it got.
            if (string.IsNullOrEmpty(path)) return Guid.NewGuid().ToString("N");
            // The full path is upper-cased so different casings of one path share a folder. The
            // 64-character SHA-256 hex string is cut to its first 32 characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())))[..32];
        }

        public async Task SaveAsync(Adventure adventure, RecoveryInfo info)
        {
            var folder = Path.Combine(RootFolder, info.Id);
            Directory.CreateDirectory(folder);
            // The adventure is written before the info file. A new folder only gets recovery.json
            // once adventure.gna has been written, and FindAbandoned skips folders without it.
            await _json.SaveAdventureAsync(adventure, Path.Combine(folder, AdventureFile));

            // Write-to-temp-then-rename, so a crash mid-write can never leave a
            // truncated recovery.json behind.
            var infoPath = Path.Combine(folder, InfoFile);
            var temp = infoPath + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(info));
            File.Move(temp, infoPath, overwrite: true);
        }

        public Task<Adventure> LoadAsync(RecoveryInfo info) =>
            _json.LoadAdventureAsync(Path.Combine(RootFolder, info.Id, AdventureFile));

        public void Delete(string id)
        {
            var folder = Path.Combine(RootFolder, id);
            // A recursive delete removes both files; a missing folder is a no-op.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Snapshots that were not written by another designer instance that is
        /// still running, newest first.
        /// </summary>
        public List<RecoveryInfo> FindAbandoned()
        {
            var result = new List<RecoveryInfo>();
            if (!Directory.Exists(RootFolder)) return result;

            foreach (var folder in Directory.GetDirectories(RootFolder))
            {
                try
                {
                    var infoPath = Path.Combine(folder, InfoFile);
                    if (!File.Exists(infoPath)) continue;
                    var info = JsonSerializer.Deserialize<RecoveryInfo>(File.ReadAllText(infoPath));
                    // Deserialize returns null for a JSON "null". Snapshots owned by a live
                    // designer instance are skipped.
                    if (info == null || IsAnotherRunningDesigner(info.ProcessId)) continue;
                    // The id is taken from the folder name, not the stored value, so LoadAsync and
                    // Delete point at the folder actually found.
                    info.Id = Path.GetFileName(folder);
                    result.Add(info);
                }
                catch (Exception ex)
                {
                    // A bad folder is logged and skipped so the remaining snapshots can still be
                    // offered.
                    ErrorLog.Write("AutoSave", ex);
                }
            }
            return result.OrderByDescending(i => i.SavedAtUtc).ToList();
        }

        /// <remarks>
        /// Checks whether a process with the stamped PID and the same process name
        /// as this one is still running. PID reuse at worst costs a harmless re-offer.
        /// </remarks>
        private static bool IsAnotherRunningDesigner(int processId)
        {
            // This process's own PID never counts as another designer, so its own snapshots are
            // included.
            if (processId == Environment.ProcessId) return false;
            try
            {
                // GetProcessById throws ArgumentException when no process has that id; that case
                // is treated as not running.
                using var process = Process.GetProcessById(processId);
                using var self = Process.GetCurrentProcess();
                return process.ProcessName == self.ProcessName;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
