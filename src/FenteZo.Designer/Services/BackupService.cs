using System;
using System.IO;
using System.Linq;

namespace FenteZo.Designer.Services
{
    /// <summary>
    /// Rotating backup copies. Every save of an adventure that already exists
    /// on disk first copies it to <c>AppData\Roaming\FenteZo\Backups\{file name}\</c>.
    /// </summary>
    public static class BackupService
    {
        private const int KeepCount = 5;

        public static string BackupsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenteZo", "Backups");

        /// <param name="path">Adventure file path — a backup is skipped when that file does not exist yet.</param>
        public static void BackUp(string path)
        {
            if (!File.Exists(path)) return;
            // There is one folder per file name, extension included. Adventures with the same name
            // in different folders therefore share one backup set.
            var directory = Path.Combine(BackupsFolder, Path.GetFileName(path));
            Directory.CreateDirectory(directory);
            // The stamp has one-second resolution. Two saves in the same second write the same
            // copy name, and the copy overwrites.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Copy(path, Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(path)}.{stamp}{Path.GetExtension(path)}"), true);
            // The yyyyMMdd-HHmmss stamp sorts in time order, so descending name order keeps the
            // five newest files. Every file in the folder counts toward that limit.
            foreach (var old in Directory.GetFiles(directory).OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).Skip(KeepCount))
            {
                File.Delete(old);
            }
        }
    }
}
