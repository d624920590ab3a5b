/*
 * Six NPC movement modes; Stationary comes first and is the default.
 */
namespace FenteZo.Core.Models;

public enum NpcMovementMode
{
    Stationary,
    RandomFromList,
    Wander,
    Scripted,
    WeightedRandom,
    PatrolRoute
}
