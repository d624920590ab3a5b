/*
 * The four owner kinds: player, location, NPC, and container.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenteZo.Core.Models;

public enum OwnerType
{
    Player,
    Location,
    NPC,
    Container
}
