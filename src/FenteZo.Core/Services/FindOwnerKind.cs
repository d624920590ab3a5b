/*
 * Fifteen owner kinds, from the whole adventure down to variables, media and voice profiles.
 */
namespace FenteZo.Core.Services;

public enum FindOwnerKind
{
    Adventure,
    Location,
    Item,
    NPC,
    Topic,
    GlobalEvent,
    GlobalProcedure,
    GlobalFunction,
    GlobalVariable,
    Timer,
    Daemon,
    PatternOverride,
    AdventurePatterns,
    Media,
    VoiceProfile
}
