/*
 * Drives the sample game through SampleGame, typing commands and checking the exact text each turn
 * returns. The tests cover the parser's follow-up questions (typo correction and which-one),
 * repeating a command with "again", the quit-and-save prompt, a daemon that stops itself, and a
 * game over raised from an item script. Several turns leave a question waiting for an answer, so
 * the order of Type calls within each test matters.
 */
namespace FenteZo.Core.Tests;

/// <summary>The turn rules the play rests on: each test walks one path through the sample.</summary>
public class TurnRuleTests
{
    [Fact]
    public async Task Typo_AsksDidYouMeanAndRunsTheCorrectionOnYes()
    {
        var game = new SampleGame();

        // "lanp" is close to "lamp", so the engine asks instead of acting, and the lamp is not
        // taken until the answer is yes.
        Assert.Equal("Did you mean \"take lamp\"?", await game.Type("take lanp"));
        Assert.False(game.State.Player.HasItem(game.Item("lamp").Id));

        Assert.StartsWith("(Taking that as \"take lamp\".)\nTaken.", await game.Type("yes"));
        Assert.True(game.State.Player.HasItem(game.Item("lamp").Id));
    }

    [Fact]
    public async Task AmbiguousNoun_AsksWhichOneAndTheAnswerPicks()
    {
        var game = new SampleGame();
        // Moving north first reaches the room where both keys are in reach.
        await game.Type("n");

        Assert.Equal("Which did you mean — the red key or the blue key?", await game.Type("take key"));
        Assert.StartsWith("Taken.", await game.Type("blue"));

        Assert.True(game.State.Player.HasItem(game.Item("blue key").Id));
        Assert.False(game.State.Player.HasItem(game.Item("red key").Id));
    }

    [Fact]
    public async Task Again_RepeatsTheLastCommand()
    {
        var game = new SampleGame();
        await game.Type("n");

        // "again" repeats the earlier "n", moving one more step north to location 3, the garden.
        Assert.StartsWith("You are in an overgrown garden.", await game.Type("again"));
        Assert.Equal(3, game.Here);
    }

    [Fact]
    public async Task Quit_AsksFirstThenSavesOnYes()
    {
        // A unique temp file name keeps runs apart, and the finally block deletes the file even
        // when an assertion fails.
        string savePath = Path.Combine(Path.GetTempPath(), "fentezo_t1_" + Guid.NewGuid().ToString("N") + ".gns");
        var game = new SampleGame(savePath);
        try
        {
            Assert.Equal("Do you want to save before you quit? (yes / no)", await game.Type("quit"));
            // The first "quit" only asks; QuitRequested stays false until the question is
            // answered.
            Assert.False(game.Last.QuitRequested);

            string text = await game.Type("yes");

            Assert.True(game.Last.QuitRequested);
            Assert.Contains("Goodbye!", text);
            Assert.EndsWith("Thanks for playing.", text);   // OnGameEnd
            Assert.True(File.Exists(savePath));
        }
        finally
        {
            File.Delete(savePath);
        }
    }

    [Fact]
    public async Task Daemon_StartedAtGameStartTicksForItsTurnsThenStops()
    {
        var game = new SampleGame();
        int ticks = 0;
        // Five waits are typed, but the clock message appears in only three of them; after that
        // the daemon has disabled itself.
        for (int i = 0; i < 5; i++)
        {
            if ((await game.Type("wait")).Contains("The hall clock ticks.")) ticks++;
        }

        Assert.Equal(3, ticks);
        Assert.False(game.State.Adventure.GetDaemon("clock").IsEnabled);
    }

    [Fact]
    public async Task GameOver_FromAnItemScriptEndsTheGame()
    {
        var game = new SampleGame();
        await game.Type("n");
        await game.Type("n");

        // Two moves north reach the garden. Eating the mushroom runs its item script, which ends
        // the game; the OnGameEnd text follows the script's line, and later commands get only "The
        // game is over.".
        string text = await game.Type("eat mushroom");

        Assert.True(game.Last.IsGameOver);
        Assert.Equal("You have died.", game.Last.GameOverMessage);
        Assert.Equal("You eat the mushroom. That was a mistake.\nThanks for playing.", text);
        Assert.Equal("The game is over.", await game.Type("look"));
    }
}
