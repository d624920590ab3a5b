/*
 * Four sound-requirement levels, serialized by SoundModeJsonConverter; Unspecified comes first, so
 * it is the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

[JsonConverter(typeof(SoundModeJsonConverter))]
public enum SoundMode
{
    Unspecified,
    TextOnly,
    BetterWithSound,
    NeedsSound
}
