/*
 * Describes voices and turns a VoiceProfile's text settings into numeric rate, pitch and volume.
 * FromProfile parses each field on its own with the invariant culture and falls back to neutral
 * values (rate 1, pitch 0, volume 1) for "default" or text it cannot parse.
 */
using System;
using System.Globalization;
using System.Linq;
using FenteZo.Core.Models;

namespace FenteZo.Core.Services;

public class AvailableVoice
{
    public string VoiceId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Gender { get; set; } = "neutral";
    public string Locale { get; set; } = "en-US";
    public string? AgeHint { get; set; }
}

/// <summary>Host-independent per-line rate/pitch/volume, decoupled from the host TTS library's enums.</summary>
public class DeliverySettings
{
    /// <summary>
    /// Rate is a plain multiplier: FromProfile takes the profile's number as is, so "1.2" gives
    /// 1.2.
    /// </summary>
    public float Rate { get; set; } = 1.0f;
    /// <summary>
    /// A signed fraction where 0 means no shift. A pitch string without a trailing percent sign is
    /// ignored and stays 0.
    /// </summary>
    public float Pitch { get; set; }
    public float Volume { get; set; } = 1.0f;

    /// <summary>Single conversion point from voice profile to host-independent delivery settings.</summary>
    public static DeliverySettings FromProfile(VoiceProfile profile)
    {
        // Volume examples: "quiet" gives 0.5, "loud" gives 1.0, "80%" gives 0.8, and a bare "80"
        // gives 1.0 because only percent text is parsed.
        return new DeliverySettings
        {
            // Signed percentage: "-10%" becomes -0.10.
            Pitch = profile.Pitch != "default" && profile.Pitch.EndsWith('%')
                    && float.TryParse(profile.Pitch.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float p)
                    ? p / 100f : 0f,
            Rate = profile.Rate != "default" && float.TryParse(profile.Rate, NumberStyles.Float, CultureInfo.InvariantCulture, out float r)
                    ? r : 1.0f,
            Volume = profile.Volume == "quiet" ? 0.5f
                   : profile.Volume == "loud" ? 1.0f
                   : profile.Volume.EndsWith('%') && float.TryParse(profile.Volume.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v / 100f
                   : 1.0f,
        };
    }
}
