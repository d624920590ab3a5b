// The Core's example host: play, replay or verify an adventure from the command line.
using FenteZo.Core.Models;
using FenteZo.Core.Services;
using FenteZo.Core.Services.Headless;

// Every command takes the adventure file as its second argument, so fewer than two arguments exits
// with code 2, the same code as an unknown command.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: play FILE | replay FILE RECORDING.gni | verify FILE [--json]");
    return 2;
}

// The package is loaded before the command is checked, so even an unknown command reads the file
// first.
var loaded = await PackageLoader.LoadAsync(args[1]);
switch (args[0])
{
    case "play":
    {
        var state = new GameState
        {
            Adventure = loaded.Adventure,
            Player = new Player { CurrentLocationId = loaded.Adventure.StartLocationId },
            SaveFilePath = Path.Combine(Path.GetTempPath(), "FenteZo_Example.gns")
        };
        var engine = new GameEngine(state, new MockLLMService(), loaded.Library);
        TurnResult result = engine.Initialise();
        Print(result);
        string? line;
        // The loop stops on game over, on a quit request, or when input runs out and ReadLine
        // returns null, as at the end of piped input.
        while (!result.IsGameOver && !result.QuitRequested && (line = Console.ReadLine()) != null)
        {
            // Echoing the input keeps the output readable as a transcript when input is piped.
            Console.WriteLine("> " + line);
            result = await engine.ProcessTurnAsync(line);
            Print(result);
        }
        return 0;
    }
    // Without the recording argument this case does not match, and "replay" falls through to the
    // unknown-command message.
    case "replay" when args.Length > 2:
    {
        if (!GniFile.TryParse(File.ReadAllText(args[2]), out var gni, out var error))
        {
            Console.Error.WriteLine(error);
            return 1;
        }
        var replay = await ReplayRunner.RunAsync(loaded.Adventure, loaded.Library, gni);
        Console.Write(replay.Transcript);
        return 0;
    }
    case "verify":
    {
        var verification = new AdventureVerifier(loaded.Adventure, loaded.Adventure.LanguageProfile, loaded.Library)
            .Verify();
        if (args.Contains("--json"))
        {
            Console.WriteLine(VerifyReport.ToJson(args[1], verification));
        }
        else
        {
            foreach (var issue in verification.Issues)
            {
                Console.WriteLine(issue);
            }
            Console.WriteLine($"{verification.ErrorCount} errors, {verification.WarningCount} warnings, {verification.InfoCount} info");
        }
        // Only errors give exit code 1; warnings and info alone give 0.
        return verification.ErrorCount > 0 ? 1 : 0;
    }
}

Console.Error.WriteLine("unknown command: " + args[0]);
return 2;

static void Print(TurnResult result)
{
    foreach (var line in result.OutputLines)
    {
        Console.WriteLine(line);
    }
    if (result.IsGameOver && !string.IsNullOrEmpty(result.GameOverMessage))
    {
        Console.WriteLine(result.GameOverMessage);
    }
}
