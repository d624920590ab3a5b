/*
 * The four audio categories: effect, ambient, music and voice.
 */
namespace FenteZo.Core.Models;

public enum AudioCategory
{
    Effect,
    Ambient,
    Music,
    Voice
}
