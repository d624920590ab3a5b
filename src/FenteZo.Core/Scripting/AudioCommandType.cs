/*
 * Twelve audio command kinds, from playback control to fades, volume and background music.
 */
namespace FenteZo.Core.Scripting;

public enum AudioCommandType
{
    Play,
    Stop,
    Pause,
    Resume,
    FadeIn,
    FadeOut,
    SetVolume,
    Ramp,
    StopAll,
    DurationCap,
    BackgroundMusic,
    ExitBackgroundMusic
}
