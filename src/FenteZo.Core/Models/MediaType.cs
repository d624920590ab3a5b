/*
 * The two media kinds, sound and image; Sound is the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public enum MediaType
{
    Sound,
    Image
}
