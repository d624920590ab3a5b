/*
 * Where input came from: typed by the player, or spoken.
 */
namespace FenteZo.Core.Parsing;

public enum InputSource
{
    Typed,
    Voice
}
