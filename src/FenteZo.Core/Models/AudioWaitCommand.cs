/*
 * Data for an audio step: a type, plus an optional file, alias, volume and delay.
 */
namespace FenteZo.Core.Models;

public class AudioWaitCommand
{
    public AudioWaitType Type { get; set; }

    public string? File { get; set; }
    public string? Alias { get; set; }
    public int? Volume { get; set; }
    public int? DelayMs { get; set; }
}
