using System;

namespace FenteZo.Designer.Services
{
    /// <summary>
    /// Serialized as recovery.json. Id is replaced by the folder name when it is read back.
    /// </summary>
    public class RecoveryInfo
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>Path of the saved adventure, empty while it was never saved.</summary>
        public string? OriginalPath { get; set; }
        public string AdventureName { get; set; } = string.Empty;
        public string? MediaFolder { get; set; }
        public string? LibraryText { get; set; }
        public DateTime SavedAtUtc { get; set; }
        /// <summary>
        /// PID of the writing process, used to skip snapshots whose designer instance is still
        /// running.
        /// </summary>
        public int ProcessId { get; set; }
    }
}
