/*
 * Three ways audio can be waited on: play, file or timed.
 */
namespace FenteZo.Core.Models;

public enum AudioWaitType
{
    PlayWait,
    WaitForFile,
    TimedWait
}
