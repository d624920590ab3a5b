using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

/// <summary>A sound or image in the adventure's media library.</summary>
public class MediaFile
{
    /// <summary>Lower-case extensions with the dot that import as sounds and images.</summary>
    public static readonly HashSet<string> SoundExtensions = new HashSet<string> { ".wav", ".mp3", ".ogg", ".m4a" };
    public static readonly HashSet<string> ImageExtensions = new HashSet<string> { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };

    /// <summary>The file name without folder, e.g. "door_creak.wav".</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>The name scripts and locations use. An empty alias becomes the file name minus its extension on load.</summary>
    public string Alias { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public MediaType MediaType { get; set; }

    /// <summary>The volume it plays at unless told otherwise, 0-100.</summary>
    public double BaseVolume { get; set; } = 100;

    [JsonIgnore]
    public bool IsSound => MediaType == MediaType.Sound;

    [JsonIgnore]
    public bool IsImage => MediaType == MediaType.Image;
}
