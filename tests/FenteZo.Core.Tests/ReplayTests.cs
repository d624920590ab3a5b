/*
 * Covers replaying recorded input: parsing the recording format, running it through ReplayRunner
 * into a transcript, comparing transcripts with TextDiff, and writing recordings with
 * InputRecorder. The shared Recording has a title line, a seed header and a note, and it holds a
 * command after the one that ends the game. RandomAdventure adds random opening output, so seed
 * handling shows in the transcript.
 */
using FenteZo.Core.Services;
using FenteZo.Core.Services.Headless;

namespace FenteZo.Core.Tests;

public class ReplayTests
{
    /// <summary>
    /// Lines starting with # are headers or notes and are not played. The seed: 42 header sets the
    /// run's seed.
    /// </summary>
    private const string Recording = """
        # FenteZo Input: The Little House
        # seed: 42
        take lamp
        # a note, never played
        north
        north
        eat mushroom
        look
        """;

    private static GniFile Parse(string text)
    {
        // A failed parse shows the parser's error as the assert message.
        Assert.True(GniFile.TryParse(text, out var gni, out var error), error);
        return gni;
    }

    private static Models.Adventure RandomAdventure()
    {
        var adventure = Fixtures.LoadAdventure();
        // Four random picks from six letters at game start, so the transcript changes with the
        // seed.
        adventure.GlobalEvents["OnGameStart"] = "repeat 4 times\n  OutputText(random(\"a\", \"b\", \"c\", \"d\", \"e\", \"f\"))\nendrepeat";
        return adventure;
    }

    [Fact]
    public async Task RecordingReplaysWithItsSeedToTheSameTranscriptTwice()
    {
        var gni = Parse(Recording);
        var first = await ReplayRunner.RunAsync(RandomAdventure(), null, gni);
        var second = await ReplayRunner.RunAsync(RandomAdventure(), null, gni);

        Assert.Equal(42, first.Seed);
        // The transcript opens with the title and seed, then the opening as turn 0. eat mushroom
        // is the fourth command played.
        Assert.StartsWith("=== The Little House | seed 42 ===\n[turn 0]\n", first.Transcript);
        Assert.Contains("\n> eat mushroom\n[turn 4]\n", first.Transcript);
        Assert.Equal(first.Transcript, second.Transcript);
        Assert.Empty(TextDiff.Unified(first.Transcript, second.Transcript));
    }

    [Fact]
    public async Task TextDiffShowsTheChangedLine()
    {
        var gni = Parse(Recording);
        var before = await ReplayRunner.RunAsync(Fixtures.LoadAdventure(), null, gni);
        var changed = Fixtures.LoadAdventure();
        changed.GetLocation(2).LongDescription = "You are in a cold kitchen.";
        var after = await ReplayRunner.RunAsync(changed, null, gni);

        var diff = TextDiff.Unified(before.Transcript, after.Transcript, "golden", "now");
        Assert.StartsWith("--- golden\n+++ now\n@@ -", diff);
        Assert.Contains("\n-You are in a warm kitchen. The hallway is south and the garden north.\n+You are in a cold kitchen.\n", diff);
    }

    [Fact]
    public async Task SeedOverrideChangesTheRandomOutcome()
    {
        var gni = Parse(Recording);
        var recorded = await ReplayRunner.RunAsync(RandomAdventure(), null, gni);
        var other = await ReplayRunner.RunAsync(RandomAdventure(), null, gni, new ReplayOptions { Seed = 7 });
        Assert.Equal(7, other.Seed);
        // The slice just after the header and turn-0 marker is where the opening's random lines
        // are expected to differ.
        Assert.NotEqual(recorded.Transcript.Split('\n')[2..6], other.Transcript.Split('\n')[2..6]);
    }

    [Fact]
    public async Task InputsAfterGameOverAreNotPlayed()
    {
        var result = await ReplayRunner.RunAsync(Fixtures.LoadAdventure(), null, Parse(Recording));
        // eat mushroom ends the game on turn 4, so the look after it never reaches the transcript.
        Assert.True(result.GameOver);
        Assert.Equal(4, result.Turns);
        Assert.DoesNotContain("> look", result.Transcript);
        Assert.Contains("[game over", result.Transcript);
    }

    [Fact]
    public async Task ScriptErrorsAreCollectedAcrossTheRun()
    {
        var adventure = Fixtures.LoadAdventure();
        // An unclosed string in OnGameStart. The run still completes, and its one error carries
        // ScriptErrorPrefix.
        adventure.GlobalEvents["OnGameStart"] = "OutputText(\"unclosed";
        var result = await ReplayRunner.RunAsync(adventure, null, new[] { "look" }, seed: 1);
        Assert.StartsWith(ReplayRunner.ScriptErrorPrefix, Assert.Single(result.ScriptErrors));
    }

    [Fact]
    public void RecordingWithoutItsFirstLineIsRefused()
    {
        // Text without the FirstLinePrefix line is refused, with an error that names it.
        Assert.False(GniFile.TryParse("look\n", out _, out var error));
        Assert.Contains(GniFile.FirstLinePrefix, error);
    }

    [Fact]
    public void RecorderOutputParsesBackWithHeadersAndNotes()
    {
        var recorder = new InputRecorder();
        recorder.Start("The Little House", "1.0", "en-GB", 99);
        recorder.Append("take lamp");
        // The blank input is dropped. A typed line reading "# seed: 5" is kept as a line but does
        // not change the seed of 99 and is not counted as a command.
        recorder.Append("   ");
        recorder.Append("# seed: 5");
        var gni = Parse(recorder.ToText());
        Assert.Equal(99, gni.Seed);
        Assert.Equal(new[] { "take lamp", "# seed: 5" }, gni.Lines);
        Assert.Equal(1, gni.CommandCount);
    }
}
